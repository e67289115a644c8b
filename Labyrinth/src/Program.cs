/*
 * Starts the game and collects any exception thrown while it is constructed, run or disposed. When
 * it is finished, any collected errors are shown through an error reporter. Main first installs
 * handlers that show unhandled exceptions in an OK/Cancel message box, where Cancel exits.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Labyrinth {
	public static class ProgramInner {
        /// <summary>
        /// This list is public and every addition here is locked, so errors can be gathered from
        /// other threads as well.
        /// </summary>
        public static List<Exception> PendingErrors = new List<Exception>();

		public static void InnerMain() {
            Game game = null;

            try {
                game = new Game();
            } catch (Exception exc) {
                // When a debugger is attached, execution breaks at the failure before the
                // exception is recorded and startup goes on.
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();

                lock (PendingErrors)
                    PendingErrors.Add(exc);
            }

            if (game != null) {
                try {
                    game.Run();
                } catch (Exception exc) {
                    if (System.Diagnostics.Debugger.IsAttached)
                        System.Diagnostics.Debugger.Break();

                    lock (PendingErrors)
                        PendingErrors.Add(exc);
                } finally {
                    try {
                        // Runs in finally, so the game is disposed even when Run throws, and a
                        // dispose failure is recorded alongside the run failure.
                        game.Dispose();
                    } catch (Exception exc) {
                        if (System.Diagnostics.Debugger.IsAttached)
                            System.Diagnostics.Debugger.Break();

                        lock (PendingErrors)
                            PendingErrors.Add(exc);
                    }
                }
            }

            if (PendingErrors.Count > 0) {
                // We use a form rather than a message box because it allows the user to copy
                //  the error to the clipboard or produce an automated crash report, which is
                //  a quality-of-life for users when they crash immediately upon running something.
                using (var reporter = new ErrorReporter(PendingErrors.ToArray())) {
                    // If the automated crash report prompt returns true, the method returns and
                    // the reporter window is never run.
                    if (reporter.PromptAutomatedCrashReport(PendingErrors.ToArray()))
                        return;

                    reporter.Run();
                }
            }
		}
	}

    public static class LabyrinthAssembly {
        public static System.Reflection.Assembly Assembly {
            get {
                return System.Reflection.Assembly.GetExecutingAssembly();
            }
        }
    }

	public static class Program {
        static void OnError(Exception ex) {
            // Choosing Cancel exits the application; OK lets it go on after the exception.
            DialogResult result = MessageBox.Show(ex.ToString(), "An unhandled exception occurred", MessageBoxButtons.OKCancel);
            if (result == DialogResult.Cancel)
                Application.Exit();
        }

        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e) {
            OnError(e.Exception);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // ExceptionObject is not always an Exception, and anything else is ignored here.
            var exc = e.ExceptionObject as Exception;
            if (exc != null)
                OnError(exc);
        }

        /// <summary>
        /// Windows Forms dialogs and the clipboard need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main (string[] args) {
            Application.EnableVisualStyles();
            // The handlers are attached before InnerMain, so failures that escape its own catches
            // still reach OnError.
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            ProgramInner.InnerMain();
        }
	}
}
