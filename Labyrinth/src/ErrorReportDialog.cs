/*
 * Shows a small progress dialog that reports a batch of exceptions to a web form and then closes
 * itself. The constructor starts ErrorReporterTask on a scheduler driven by the Windows message
 * queue, so the steps run between UI messages on the form's thread. ErrorReporterTask runs
 * ReportErrorTask for each exception in turn. Each report fetches the form page, pulls the POST
 * target out of its HTML, submits the error fields as URL-encoded data and checks the reply for a
 * thanks message, throwing at any step that does not match.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Squared.Task;

namespace Labyrinth {
    public partial class ErrorReportDialog : Form {
        /// <summary>
        /// Read once per process from the CrashReportFormUrl app setting, with a built-in default
        /// URL when that setting is absent.
        /// </summary>
        public static readonly string ServiceUrl = System.Configuration.ConfigurationManager.AppSettings["CrashReportFormUrl"] ?? "http://spreadsheets.google.com/embeddedform?key=YOUR_FORM_KEY";

        public TaskScheduler Scheduler;

        public ErrorReportDialog (Exception[] errors) {
            InitializeComponent();

            Scheduler = new TaskScheduler(
                () => JobQueue.WindowsMessageBased()
            );

            Scheduler.Start(ErrorReporterTask(errors));
        }

        /// <summary>
        /// The finally closes the form however the task ends, so DialogResult becomes OK only when
        /// every report and the two-second pause complete.
        /// </summary>
        protected IEnumerator<object> ErrorReporterTask (Exception[] errors) {
            try {
                foreach (var error in errors)
                    yield return ReportErrorTask(error);

                statusLabel.Text = "Report successful!";
                progressBar.Style = ProgressBarStyle.Blocks;
                progressBar.Value = progressBar.Maximum;
                // Pumps pending messages so the label and the full bar repaint before the pause.
                Application.DoEvents();
                yield return new Sleep(2.0);

                DialogResult = DialogResult.OK;
            } finally {
                Close();
            }
        }

        /// <summary>
        /// Every request starts as a GET with the same user agent; the POST step changes Method
        /// afterwards.
        /// </summary>
        protected HttpWebRequest CreateRequest (string url) {
            HttpWebRequest hwr = (HttpWebRequest)WebRequest.Create(url);

            hwr.Method = "GET";
            hwr.UserAgent = "Mozilla/4.0 (Compatible; Windows) Inferus";

            return hwr;
        }

        protected IEnumerator<object> ReportErrorTask (Exception error) {
            var hwr = CreateRequest(ServiceUrl);
            Future<Web.Response> f;

            yield return Web.IssueRequest(hwr).Run(out f);

            var body = f.Result.Body;
            // The marker text is checked first so an unrelated page fails with a clearer message
            // than a missing form.
            if ((body == null) || (!body.Contains("Inferus Crash Reports")))
                throw new Exception("Did not get back expected crash report form");

            // Matches only a form tag with action first and method exactly "POST"; any other
            // attribute order makes the report fail.
            var rx = new System.Text.RegularExpressions.Regex("<form action=\"(?'action'[^\"]*?)\" method=\"POST\">");
            var rxm = rx.Match(f.Result.Body);
            if ((rxm == null) || !rxm.Success)
                throw new Exception("Could not find crash report action");

            // The action attribute is HTML-encoded, so "&amp;" must become "&" before use as a
            // URL.
            string postTarget = rxm.Groups["action"].Value.Replace("&amp;", "&");

            hwr = CreateRequest(postTarget);
            hwr.Method = "POST";

            string productVersion = null;
            try
            {
                // CurrentDeployment throws when the program is not running as a ClickOnce
                // deployment, so the version falls back to the assembly's product version. The
                // lookup is a lambda so that a System.Deployment without ClickOnce (Mono's) fails
                // here too, when the lambda is compiled, rather than the whole task.
                productVersion = new Func<string>(() => System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString())();
            }
            catch
            {
            }

            if (productVersion == null)
                productVersion = String.Format("Unknown ({0})", Application.ProductVersion);

            // Field names and values alternate; the exception's type name, message and full
            // ToString text fill three of the four entries.
            var postText = Web.BuildPostText(
                "entry.3.single", productVersion,
                "entry.1.single", error.GetType().Name,
                "entry.0.single", error.Message,
                "entry.2.single", error.ToString()
            );
            
            byte[] data = Encoding.UTF8.GetBytes(postText);
            // Set before the request stream is opened, since HttpWebRequest rejects changing the
            // length once writing begins.
            hwr.ContentLength = data.Length;
            hwr.ContentType = "application/x-www-form-urlencoded";

            using (var reqStr = hwr.GetRequestStream())
                reqStr.Write(data, 0, data.Length);

            yield return Web.IssueRequest(hwr).Run(out f);

            body = f.Result.Body;
            if ((body == null) || (!body.Contains("Thanks!")))
                throw new Exception("Crash report did not return a thanks message; it probably failed");
        }
    }
}
