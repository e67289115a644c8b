/*
 * Runs the game's front-end menus and content loading as coroutines for the Squared.Task
 * scheduler. Each iterator class advances one step per MoveNext, puts the future or task to wait
 * on in current, and records in state where to resume. The title screen loops over its menu and
 * hands off to chapter select, save loading, help, options, credits and an achievements page.
 * Chapter and level select broadcast NewGame and switch levels behind a progress display, while
 * the options menu chains into gameplay, video and audio submenus whose items read and write
 * settings through delegates. The directory loaders turn every matching file into an initialized,
 * loaded node and finish with a name-keyed dictionary as the task result.
 */
namespace Labyrinth
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using LabyrinthModel;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using Squared.Game;
    using Squared.Task;
    using Squared.Util.Event;
    using Squared.Util;

    public partial class Game : Microsoft.Xna.Framework.Game, INamedObject, IEventSource
    {
        private sealed partial class TitleScreenIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Hand-written iterator driving the title screen as a Squared.Task coroutine. Each
            /// yielded value in current is a future or task the scheduler waits on before calling
            /// MoveNext again, and state records which await to resume after. State 1 is "inside the
            /// menu loop", so Dispose still hides the logo picture while waiting.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            /// <summary>
            /// initialState is the resume point; 0 runs the whole title screen from its setup step.
            /// </summary>
            [DebuggerHidden]
            public TitleScreenIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// Each call runs until the next wait, stores that wait in current and returns true. It
            /// returns false once the loop has ended and the logo is released.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // returning is set just before every normal return. If an exception escapes, it stays
                // false and the finally block disposes the iterator, which releases the logo picture.
                var returning = false;
                try
                {
                    switch (state)
                    {
                        // state is set to -1 before any work, so if ApplyLevel or ShowPicture
                        // throws before logo exists, the Dispose call from the finally block finds
                        // no live picture and does nothing.
                        case 0:
                            state = -1;
                            game.ApplyLevel(null);
                            game.MenuAlignment = new Vector2(0.5f, 0.8f);
                            running = true;
                            // logo keeps the picture handle. It must be disposed exactly once, on
                            // leaving the loop or in Dispose. The 0.35 height keeps the logo above
                            // the menu, which is anchored at 0.8.
                            logo = game.ShowPicture(game.Logo, new Vector2(0.5f, 0.35f));
                            // From here until the loop ends, state stays within 1 to 11, the range
                            // Dispose treats as holding the logo.
                            state = 1;
                            break;
                        case 2:
                            // state is put back to 1 before acting on the choice, so an exception
                            // in any branch still reaches Dispose with a live-logo state and
                            // releases the picture.
                            state = 1;
                            switch (choice.Result)
                            {
                                case "New Game":
                                    // Chapter select runs as its own coroutine; state 3 then
                                    // checks whether it actually started a game.
                                    current = game.ShowChapterSelectScreen();
                                    state = 3;
                                    returning = true;
                                    return true;
                                case "Load Game":
                                    game.EventBus.Broadcast(game, "LoadGame", null);
                                    // Run(out loaded) hands back the task and keeps its future in
                                    // loaded, so state 4 can read whether a save was loaded.
                                    current = game.LoadSavedGame().Run(out loaded);
                                    state = 4;
                                    returning = true;
                                    return true;
                                case "Help":
                                    current = game.ShowHelpMenu();
                                    state = 6;
                                    returning = true;
                                    return true;
                                case "Achievements":
                                    // Kept in loadingMessage so a later state can wait on this same
                                    // message. AutoClose|Passive lets it go away on its own without
                                    // taking input.
                                    loadingMessage =
                                        game.ShowMessage(
                                            "Loading achievements...", MessageStyle.AutoClose | MessageStyle.Passive);
                                    if (!game.EventReporter.PlayerId.HasValue)
                                    {
                                        // No player id is known yet, so wait on a Sleep of 5.0 and
                                        // check again in state 7. The loading message keeps
                                        // showing meanwhile.
                                        current = new Sleep(5.0);
                                        state = 7;
                                        returning = true;
                                        return true;
                                    }

                                    // The id was already there, so the page opens at once, and the
                                    // loop shows the menu again on this same call.
                                    OpenAchievementsPage();
                                    break;
                                case "Credits":
                                    current = game.ShowMessage(game.GetString("Credits").Text, MessageStyle.Default);
                                    state = 10;
                                    returning = true;
                                    return true;
                                case "Options":
                                    current = game.ShowOptionsMenu();
                                    state = 11;
                                    returning = true;
                                    return true;
                                case "Quit":
                                    // Quit asks the game to exit, but running stays true, so the
                                    // menu is shown again on this pass.
                                    game.Quit();
                                    break;
                            }

                            break;
                        case 3:
                            state = 1;
                            // If the game reports it is running after chapter select, the title
                            // screen ends. Otherwise, for example when the selector was closed
                            // without a choice, the menu is shown again.
                            if (game.GameRunning)
                            {
                                running = false;
                            }

                            break;
                        case 4:
                            state = 1;
                            // loaded is the future captured by Run(out loaded) in state 2; true
                            // ends the title screen because a save is now in play.
                            if (loaded.Result)
                            {
                                running = false;
                                break;
                            }

                            current = game.ShowMessage("No game to load.", MessageStyle.AutoClose);
                            state = 5;
                            returning = true;
                            return true;
                        // These states only waited for a screen or message to close, so they fall
                        // back into the menu loop.
                        case 5:
                        case 6:
                        case 10:
                        case 11:
                            state = 1;
                            break;
                        case 7:
                            state = 1;
                            // Second check after the delay. If the id is still missing, wait on
                            // the earlier loading message itself before reporting the failure.
                            if (!game.EventReporter.PlayerId.HasValue)
                            {
                                current = loadingMessage;
                                state = 8;
                                returning = true;
                                return true;
                            }

                            OpenAchievementsPage();
                            break;
                        case 8:
                            // state goes to 1 before ShowMessage so an exception there still
                            // releases the logo, then to 9 for the resume.
                            state = 1;
                            current = game.ShowMessage(
                                "Could not load achievements.\nCheck your internet connection and try again.", 
                                MessageStyle.Default);
                            state = 9;
                            returning = true;
                            return true;
                        case 9:
                            state = 1;
                            // The id may have arrived while the error message was up; the page
                            // opens only in that case, otherwise the menu returns.
                            if (game.EventReporter.PlayerId.HasValue)
                            {
                                OpenAchievementsPage();
                            }

                            break;
                        // -1 and any state not listed means the iterator is finished, so it
                        // returns false without touching the logo again.
                        default:
                            returning = true;
                            return false;
                    }

                    // running is the loop flag. It is cleared only when a game starts or loads. The
                    // menu list is rebuilt each pass, and the chosen string is matched against
                    // these same literals in state 2.
                    if (running)
                    {
                        options = new List<object>();
                        options.Add("New Game");
                        options.Add("Load Game");
                        options.Add("Help");
                        options.Add("Options");
                        options.Add("Achievements");
                        options.Add("Credits");
                        options.Add("Quit");
                        // choice gets the menu's string result. A null or unmatched result falls
                        // through and the menu is simply shown again.
                        current = game.ShowMenu("TitleScreen", options).Run(out choice);
                        state = 2;
                        returning = true;
                        return true;
                    }

                    // The loop ended because a game started or loaded. Release the logo and
                    // restore the centered menu anchor, undoing the 0.8 height set in state 0.
                    FinallyHidePicture();
                    game.MenuAlignment = new Vector2(0.5f, 0.5f);
                    returning = true;
                    return false;
                }
                finally
                {
                    if (!returning)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // A coroutine can't be rewound; a new iterator has to be created to run the screen
                // again.
                throw new NotSupportedException();
            }

            /// <summary>
            /// States 1 to 11 are exactly the ones in which logo has been assigned and not yet
            /// released. In state 0 and -1 there is nothing to free, so the switch skips them.
            /// </summary>
            void IDisposable.Dispose()
            {
                switch (state)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                    case 11:
                        try
                        {
                        }
                        finally
                        {
                            FinallyHidePicture();
                        }
                        break;
                }
            }

            /// <summary>
            /// state is cleared before the dispose so any later Dispose call, which checks state,
            /// cannot release the logo a second time.
            /// </summary>
            private void FinallyHidePicture()
            {
                state = -1;
                logo.Dispose();
            }

            /// <summary>
            /// Reads PlayerId.Value, so it must only run once HasValue is true; all three callers
            /// check this first. The address is built from the StatsPageRoot app setting, or a
            /// built-in default when that setting is missing, followed by the player's id and
            /// secret as query values, and is handed to Process.Start.
            /// </summary>
            private void OpenAchievementsPage()
            {
                Process.Start(
                    string.Format(
                        "{2}player/register?playerId={0}&playerSecret={1}", 
                        game.EventReporter.PlayerId.Value, game.EventReporter.PlayerSecret,
                        System.Configuration.ConfigurationManager.AppSettings["StatsPageRoot"] ?? "http://stats.example/"));
            }
        }

        private sealed partial class TitleScreenIterator
        {
            /// <summary>
            /// The future or task the scheduler waits on after MoveNext returns true.
            /// </summary>
            private object current;

            /// <summary>
            /// Resume point: 0 before the first step, 1 to 11 while the menu loop is live, -1 when
            /// finished or during a step.
            /// </summary>
            private int state;

            /// <summary>
            /// Must be set before the first MoveNext, since every step reads it.
            /// </summary>
            public Game game;

            public bool running;

            /// <summary>
            /// Filled through Run(out choice) when the menu is shown and read in state 2 after the
            /// menu task completes.
            /// </summary>
            public Squared.Task.Future<string> choice;

            /// <summary>
            /// Set by Run(out loaded) in the Load Game branch and read in state 4.
            /// </summary>
            public Squared.Task.Future<bool> loaded;

            /// <summary>
            /// Outlives the Achievements branch, so states 7 and 8 can wait on the same message
            /// that was shown first.
            /// </summary>
            public Squared.Task.Future loadingMessage;

            public List<object> options;

            /// <summary>
            /// Handle returned by ShowPicture; disposing it removes the logo. Released only through
            /// FinallyHidePicture.
            /// </summary>
            public Finally logo;
        }

        /// <summary>
        /// Help submenu loop: shows Go Back, Controls and Gameplay Tips until something other than
        /// the two topics is chosen. It holds no picture or progress handle, so Dispose has nothing
        /// to release.
        /// </summary>
        private sealed class HelpMenuIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game game;

            public object[] options;

            public bool running;

            public Squared.Task.Future<string> choice;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public HelpMenuIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// State 0 builds the options, state 1 reacts to the menu's choice, and states 2 and 3
            /// return from a message. Each path that keeps running ends at the shared ShowMenu call
            /// below.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // "Go Back" is listed first but has no case of its own; it ends the loop
                        // through the fall-through below.
                        options = new object[3] { "Go Back", "Controls", "Gameplay Tips" };
                        running = true;
                        break;
                    case 1:
                        state = -1;
                        // choice.Result is whatever string the Help menu completed with.
                        switch (choice.Result)
                        {
                            case "Controls":
                                current = game.ShowMessage(game.GetString("Controls").Text, MessageStyle.Default);
                                state = 2;
                                return true;
                            case "Gameplay Tips":
                                // Gameplay tips pass the string's Pages to ShowMessage, where
                                // controls pass its Text.
                                current = game.ShowMessage(game.GetString("GameplayTips").Pages, MessageStyle.Default);
                                state = 3;
                                return true;
                        }

                        // Reached for "Go Back", null or any string not matched above, which all
                        // leave the help menu.
                        running = false;
                        break;
                    case 2:
                    // The message for the topic was closed, so the menu is shown again.
                    case 3:
                        state = -1;
                        break;
                    default:
                        return false;
                }

                // The same options array is reused on every pass; the menu result is captured into
                // choice and read in state 1.
                if (running)
                {
                    current = game.ShowMenu("Help", options).Run(out choice);
                    state = 1;
                    return true;
                }

                return false;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
            }
        }

        /// <summary>
        /// Turns the chapter selector's callbacks into one future that the chapter select coroutine
        /// can wait on.
        /// </summary>
        private sealed class ChapterChoice
        {
            public Squared.Task.Future<ChapterInfo> future;

            /// <summary>
            /// Completes the future with the chosen chapter and a null error, which resumes state 1
            /// of the coroutine.
            /// </summary>
            public void Select(ChapterInfo c)
            {
                future.SetResult(c, null);
            }

            /// <summary>
            /// Completes the future with null, which state 1 reads as "no chapter chosen" and ends
            /// without starting a level.
            /// </summary>
            public void Cancel()
            {
                future.SetResult(null, null);
            }
        }

        /// <summary>
        /// Chapter select: adds a selector component listing three fixed chapters, waits for a
        /// choice or a close, and on a choice broadcasts NewGame and switches to that chapter's
        /// level while a progress display is shown. States 2 and 3 mark the span in which progress
        /// is live and must be released.
        /// </summary>
        private sealed class ChapterSelectScreenIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game game;

            /// <summary>
            /// chapters and chapterList refer to the same list; the selector gets an array copy of
            /// it.
            /// </summary>
            public List<ChapterInfo> chapters;

            public ChapterSelector selector;

            public List<ChapterInfo> chapterList;

            public ChapterInfo reservoir;

            public ChapterInfo aqueducts;

            public ChapterInfo mausoleum;

            public ChapterChoice selection;

            /// <summary>
            /// Handle from ShowProgress; disposing it hides the progress display.
            /// </summary>
            public Finally progress;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public ChapterSelectScreenIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// Returns true only while waiting on the selection or the level switch. Every finish
            /// path sets result to false, and an escaping exception skips that assignment so the
            /// finally block disposes the iterator.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                var returning = false;
                bool result;
                try
                {
                    switch (state)
                    {
                        // Each chapter pairs a localized description with the level file
                        // SwitchLevel will load, in the order the selector shows them.
                        case 0:
                            state = -1;
                            selection = new ChapterChoice();
                            chapterList = new List<ChapterInfo>();
                            reservoir = new ChapterInfo();
                            reservoir.Description = game.GetString("Chapter_Resevoir").Text;
                            reservoir.LevelFilename = "troupe.level";
                            chapterList.Add(reservoir);
                            aqueducts = new ChapterInfo();
                            aqueducts.Description = game.GetString("Chapter_Aqueducts").Text;
                            aqueducts.LevelFilename = "aqueduct.level";
                            chapterList.Add(aqueducts);
                            mausoleum = new ChapterInfo();
                            mausoleum.Description = game.GetString("Chapter_Mausoleum").Text;
                            mausoleum.LevelFilename = "drowned_queen_arena.level";
                            chapterList.Add(mausoleum);
                            chapters = chapterList;
                            // The future must exist before the callbacks are wired, since Select
                            // and Cancel complete it.
                            selection.future = new Squared.Task.Future<ChapterInfo>();
                            selector = new ChapterSelector(game, chapters.ToArray());
                            // Select and Cancel are bound as method groups, so selector events
                            // reach the same ChapterChoice instance and its future.
                            selector.OnChapterSelect = selection.Select;
                            selector.OnClose = selection.Cancel;
                            // The selector joins the game's components so it updates and draws
                            // while this coroutine waits on the future.
                            game.Components.Add(selector);
                            current = selection.future;
                            state = 1;
                            returning = true;
                            return true;
                        case 1:
                            state = -1;
                            // A null result comes from Cancel, so nothing is loaded and the
                            // coroutine ends.
                            if (selection.future.Result != null)
                            {
                                progress = game.ShowProgress();
                                // state becomes 2 as soon as progress exists, so if the broadcast
                                // or SwitchLevel throws, Dispose sees state 2 and hides the
                                // progress display.
                                state = 2;
                                game.EventBus.Broadcast(game, "NewGame", null);
                                // Waits for the chosen chapter's level file to finish loading
                                // before the progress display is hidden.
                                current = game.SwitchLevel(selection.future.Result.LevelFilename, true);
                                state = 3;
                                returning = true;
                                return true;
                            }

                            break;
                        case 3:
                            // The level switch has finished; leaving the live-progress range
                            // through FinallyHideProgress releases the display exactly once.
                            state = 2;
                            FinallyHideProgress();
                            break;
                    }

                    // The coroutine never yields a result value; it simply ends here after a
                    // cancel, a finished switch or an unknown state.
                    result = false;
                    returning = true;
                }
                finally
                {
                    if (!returning)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }

                return result;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Only states 2 and 3 hold a live progress handle; the level switch failing or the
            /// iterator being dropped mid-switch lands here.
            /// </summary>
            void IDisposable.Dispose()
            {
                switch (state)
                {
                    case 2:
                    case 3:
                        try
                        {
                        }
                        finally
                        {
                            FinallyHideProgress();
                        }

                        break;
                }
            }

            /// <summary>
            /// state is cleared before the dispose so a repeated Dispose finds nothing to release.
            /// </summary>
            private void FinallyHideProgress()
            {
                state = -1;
                progress.Dispose();
            }
        }

        /// <summary>
        /// Level select: lists every level file under the content root by name, and on a pick
        /// broadcasts NewGame and switches to that level behind a progress display. States 3 and 4
        /// mark the span in which progress is live.
        /// </summary>
        private sealed class LevelSelectMenuIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game game;

            /// <summary>
            /// Menu labels, with "Go Back" first and then one entry per level file.
            /// </summary>
            public List<string> levelNames;

            public string[] levelFiles;

            public Squared.Task.Future<string> choice;

            public Finally progress;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public LevelSelectMenuIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// Same shape as chapter select: true while waiting on the menu or the level switch,
            /// false when done. An escaping exception leads to Dispose through the finally block.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                var returning = false;
                bool result;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            levelNames = new List<string>();
                            levelNames.Add("Go Back");
                            // Only files ending in .level directly in the content root directory
                            // are offered.
                            levelFiles = Directory.GetFiles(game.Content.RootDirectory, "*.level");
                            for (var i = 0; i < levelFiles.Length; i++)
                            {
                                var levelFile = levelFiles[i];
                                levelNames.Add(Path.GetFileNameWithoutExtension(levelFile));
                            }

                            // The menu result string is captured into choice and read in state 2.
                            current = game.ShowMenu("LevelSelect", levelNames.ToArray()).Run(out choice);
                            state = 2;
                            returning = true;
                            return true;
                        case 2:
                            {
                                state = -1;
                                var selected = choice.Result;
                                // "Go Back", null or an empty string all end the coroutine without
                                // loading anything.
                                if (selected != "Go Back" && !string.IsNullOrEmpty(selected))
                                {
                                    progress = game.ShowProgress();
                                    // state 3 is set right after progress exists, so if the
                                    // broadcast or SwitchLevel throws, Dispose hides the progress
                                    // display.
                                    state = 3;
                                    game.EventBus.Broadcast(game, "NewGame", null);
                                    // SwitchLevel receives the bare file name, such as
                                    // "aqueduct.level", not the full path returned by GetFiles.
                                    current = game.SwitchLevel(selected + ".level", true);
                                    state = 4;
                                    returning = true;
                                    return true;
                                }

                                break;
                            }

                        // The level switch has finished; hide progress once and end.
                        case 4:
                            state = 3;
                            FinallyHideProgress();
                            break;
                    }

                    result = false;
                    returning = true;
                }
                finally
                {
                    if (!returning)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }

                return result;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Only states 3 and 4 hold a live progress handle.
            /// </summary>
            void IDisposable.Dispose()
            {
                switch (state)
                {
                    case 3:
                    case 4:
                        try
                        {
                        }
                        finally
                        {
                            FinallyHideProgress();
                        }

                        break;
                }
            }

            private void FinallyHideProgress()
            {
                state = -1;
                progress.Dispose();
            }
        }

        /// <summary>
        /// Options submenu loop: dispatches to the gameplay, video and audio screens until
        /// something else is chosen, then yields SaveSettings once before ending. Dispose is empty,
        /// so dropping the iterator early skips the save.
        /// </summary>
        private sealed class OptionsMenuIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game game;

            public object[] options;

            public bool running;

            public Squared.Task.Future<string> choice;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public OptionsMenuIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// State 1 reacts to a choice, states 2 to 4 return from a submenu, and state 5 follows
            /// the save.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // "Go Back" is first and has no case, so it ends the loop through the
                        // fall-through below.
                        options = new object[4] { "Go Back", "Gameplay Options", "Video Options", "Audio Options" };
                        running = true;
                        break;
                    case 1:
                        state = -1;
                        // Each submenu is itself a coroutine; waiting on it returns here only
                        // after that screen closes.
                        switch (choice.Result)
                        {
                            case "Gameplay Options":
                                current = game.ShowGameplayOptionsMenu();
                                state = 2;
                                return true;
                            case "Video Options":
                                current = game.ShowVideoOptionsMenu();
                                state = 3;
                                return true;
                            case "Audio Options":
                                current = game.ShowAudioOptionsMenu();
                                state = 4;
                                return true;
                        }

                        // Reached for "Go Back", null or any unmatched string, which leads to the
                        // save below.
                        running = false;
                        break;
                    case 2:
                    case 3:
                    case 4:
                        state = -1;
                        break;
                    // The SaveSettings wait has completed, so the menu is done.
                    case 5:
                        state = -1;
                        return false;
                    default:
                        return false;
                }

                if (running)
                {
                    current = game.ShowMenu("Options", options).Run(out choice);
                    state = 1;
                    return true;
                }

                // Settings are saved once, after all submenu changes, rather than after each one.
                current = game.SaveSettings();
                state = 5;
                return true;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
            }
        }

        /// <summary>
        /// Gameplay options screen: one menu of a hint toggle and two HUD sliders, all wired to
        /// game.Settings through delegates. The coroutine waits for that menu to close and then
        /// ends.
        /// </summary>
        private sealed class GameplayOptionsMenuIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game game;

            public object[] items;

            public ToggleMenuItem hintsToggle;

            public SliderMenuItem hudPositionSlider;

            public SliderMenuItem hudSizeSlider;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public GameplayOptionsMenuIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// The menu result isn't captured; state 1 only needs to know that the menu closed.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // Slot 0 is the plain "Go Back" string; the other slots are menu items
                        // that read and change settings live.
                        items = new object[4];
                        items[0] = "Go Back";
                        hintsToggle = new ToggleMenuItem();
                        hintsToggle.Text = "Show Hints";
                        // The delegates read game.Settings each time they run, so the menu always
                        // shows the current value.
                        hintsToggle.GetValue =
                            delegate
                                {
                                    return game.Settings.EnableHints;
                                };
                        hintsToggle.Toggle =
                            delegate
                                {
                                    game.Settings.EnableHints = !game.Settings.EnableHints;
                                };
                        items[1] = hintsToggle;
                        hudPositionSlider = new SliderMenuItem();
                        hudPositionSlider.Text = "HUD Position";
                        hudPositionSlider.GetValue =
                            delegate
                                {
                                    // The setting runs from 0 to 0.5 and the slider shows it
                                    // doubled; a setting of 0.2 appears as 0.4.
                                    return game.Settings.HUDDistanceFromEdge/0.5f;
                                };
                        hudPositionSlider.SetValue =
                            delegate(float value)
                                {
                                    // The slider value is halved and clamped: 0.6 stores 0.3, and
                                    // 1.4 would give 0.7 but stores 0.5.
                                    game.Settings.HUDDistanceFromEdge = MathHelper.Clamp(value*0.5f, 0f, 0.5f);
                                };
                        // The position slider adjusts by 0.025, half the size slider's 0.05.
                        hudPositionSlider.AdjustSpeed = 0.025f;
                        items[2] = hudPositionSlider;
                        hudSizeSlider = new SliderMenuItem();
                        hudSizeSlider.Text = "HUD Size";
                        hudSizeSlider.GetValue =
                            delegate
                                {
                                    // The size slider shows HUDSize shifted down by 0.5 with no
                                    // clamp; a size of 1.0 appears as 0.5.
                                    return game.Settings.HUDSize - 0.5f;
                                };
                        hudSizeSlider.SetValue =
                            delegate(float value)
                                {
                                    // Inverse of the getter: slider 0 stores a size of 0.5 and
                                    // slider 0.5 stores 1.0.
                                    game.Settings.HUDSize = (value + 0.5f);
                                };
                        hudSizeSlider.AdjustSpeed = 0.05f;
                        items[3] = hudSizeSlider;
                        // ShowMenu is yielded directly, so this coroutine resumes only when the
                        // menu closes.
                        current = game.ShowMenu("GameplayOptions", items);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        break;
                }

                return false;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
            }
        }

        /// <summary>
        /// Video options screen: a resolution list and three toggles, each bound to game methods
        /// for reading and applying the setting. The coroutine waits for the menu to close and
        /// ends.
        /// </summary>
        private sealed class VideoOptionsMenuIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game game;

            public object[] items;

            public ScrollListMenuItem<DisplayResolution> resolutionList;

            public ToggleMenuItem fullscreenToggle;

            public ToggleMenuItem frameSkipToggle;

            public ToggleMenuItem verticalSyncToggle;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public VideoOptionsMenuIterator(int initialState)
            {
                state = initialState;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // Slot 0 is "Go Back", followed by the resolution list and the toggles in
                        // the order shown.
                        items = new object[5];
                        items[0] = "Go Back";
                        resolutionList = new ScrollListMenuItem<DisplayResolution>();
                        // The list takes its entries and selected index from the game, and reports
                        // a new index back through SetDesiredDisplayResolution.
                        resolutionList.GetItems = game.GetDisplayResolutions;
                        resolutionList.GetSelectedIndex = game.GetDesiredDisplayResolution;
                        resolutionList.SetSelectedIndex = game.SetDesiredDisplayResolution;
                        // With Wrap off, scrolling stops at the first and last resolution instead
                        // of cycling.
                        resolutionList.Wrap = false;
                        items[1] = resolutionList;
                        fullscreenToggle = new ToggleMenuItem();
                        fullscreenToggle.Text = "Fullscreen";
                        fullscreenToggle.GetValue = game.GetFullscreenState;
                        fullscreenToggle.Toggle = game.ToggleFullscreen;
                        items[2] = fullscreenToggle;
                        frameSkipToggle = new ToggleMenuItem();
                        frameSkipToggle.Text = "Halve Framerate";
                        frameSkipToggle.GetValue = game.GetFrameSkipState;
                        frameSkipToggle.Toggle = game.ToggleFrameSkip;
                        items[3] = frameSkipToggle;
                        verticalSyncToggle = new ToggleMenuItem();
                        verticalSyncToggle.Text = "Vertical Sync";
                        verticalSyncToggle.GetValue = game.GetVerticalSyncState;
                        verticalSyncToggle.Toggle = game.ToggleVerticalSync;
                        items[4] = verticalSyncToggle;
                        // The menu result isn't captured; state 1 only marks that the menu closed.
                        current = game.ShowMenu("VideoOptions", items);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        break;
                }

                return false;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
            }
        }

        /// <summary>
        /// Audio options screen: two volume sliders that read settings and write both the settings
        /// and the live audio volume. The coroutine waits for the menu to close and ends.
        /// </summary>
        private sealed class AudioOptionsMenuIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game game;

            public object[] items;

            public SliderMenuItem soundSlider;

            public SliderMenuItem musicSlider;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public AudioOptionsMenuIterator(int initialState)
            {
                state = initialState;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        items = new object[3];
                        items[0] = "Go Back";
                        soundSlider = new SliderMenuItem();
                        soundSlider.Text = "Sound Volume";
                        soundSlider.GetValue =
                            delegate
                                {
                                    return game.Settings.SoundVolume;
                                };
                        soundSlider.SetValue =
                            delegate(float value)
                                {
                                    // The assignment's value is the new volume, so one line stores
                                    // it in Settings and applies it to Audio at once, making
                                    // changes audible while the slider moves.
                                    game.Audio.SoundVolume = (game.Settings.SoundVolume = value);
                                };
                        items[1] = soundSlider;
                        musicSlider = new SliderMenuItem();
                        musicSlider.Text = "Music Volume";
                        musicSlider.GetValue =
                            delegate
                                {
                                    return game.Settings.MusicVolume;
                                };
                        musicSlider.SetValue =
                            delegate(float value)
                                {
                                    game.Audio.MusicVolume = (game.Settings.MusicVolume = value);
                                };
                        items[2] = musicSlider;
                        // The menu result isn't captured; state 1 only marks that the menu closed.
                        current = game.ShowMenu("AudioOptions", items);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        break;
                }

                return false;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
            }
        }

        /// <summary>
        /// Reloads content in order: general content, then sprite sheets, then audio. If a stage
        /// fails, its error is shown and the later stages are skipped. loadResult is reused for
        /// both loading stages.
        /// </summary>
        private sealed class ReloadAssetsIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game game;

            public Squared.Task.Future loadResult;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public ReloadAssetsIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// States 1 and 3 check the stage that just finished; states 2 and 4 only wait for an
            /// error message to close before ending.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // With threaded drawing, the draw thread finishes its queued work before
                        // content is reloaded.
                        if (game.UseThreadedDraw)
                        {
                            game._DrawThread.WaitForPendingWork();
                        }

                        // The second argument false is passed the same way to both loaders; the
                        // future of the task is captured in loadResult.
                        current = game.LoadContentCoroutine(game.ContentLoader, false).Run(out loadResult);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // A failed content load shows the error text and stops, skipping sprite
                        // sheets and audio.
                        if (loadResult.Failed)
                        {
                            current = game.ShowMessage(game.TaskErrorToString(loadResult.Error), MessageStyle.Default);
                            state = 2;
                            return true;
                        }

                        // loadResult is overwritten here, so state 3 checks only the sprite sheet
                        // load.
                        current = game.LoadSpriteSheetsCoroutine(game.ContentLoader, false).Run(out loadResult);
                        state = 3;
                        return true;
                    case 3:
                        state = -1;
                        if (loadResult.Failed)
                        {
                            current = game.ShowMessage(game.TaskErrorToString(loadResult.Error), MessageStyle.Default);
                            state = 4;
                            return true;
                        }

                        // The audio settings file is expected directly in the content path, joined
                        // with a backslash separator.
                        game.Audio.SettingsPath = game.GetContentPath() + "\\audio.xgs";
                        game.Audio.LoadContent();
                        return false;
                    // The error message was closed; the reload ends without loading the remaining
                    // stages.
                    case 2:
                    case 4:
                        state = -1;
                        return false;
                    default:
                        return false;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
            }
        }

        private sealed partial class LoadContentFromDirectoryIterator<T> : IEnumerator<object>, IEnumerator, IDisposable where T : IContentNode
        {
            private object current;

            private int state;

            public Game game;

            public string directory;

            public string filter;

            /// <summary>
            /// Nodes keyed by Name; the dictionary itself is the task's result.
            /// </summary>
            public Dictionary<string, T> nodes;

            public string[] files;

            public XmlNodeSerializer serializer;

            public string filename;

            public Squared.Task.Future<T> future;

            public T node;

            /// <summary>
            /// Position in files; it only advances after a node is fully loaded and stored.
            /// </summary>
            public int index;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public LoadContentFromDirectoryIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// Reads each file of the directory that matches the filter as a node, sets it up
            /// with the content path, loads its assets and collects it by name. The dictionary is
            /// the task's result.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // An empty directory or no matching files gives an empty dictionary as the
                        // result.
                        nodes = new Dictionary<string, T>();
                        files = Directory.GetFiles(directory, filter);
                        // Files are opened with File.OpenRead; the same serializer is reused for
                        // every file.
                        serializer = new XmlNodeSerializer { StreamOpener = File.OpenRead, TypeResolver = TypeResolver };
                        index = 0;
                        break;
                    case 1:
                        state = -1;
                        // The node read from the current file; LoadNode's future was yielded on
                        // the previous call.
                        node = future.Result;
                        // Every node is given the absolute content path before its assets load.
                        node.Initialize(Path.GetFullPath(game.GetContentPath()));
                        current = node.LoadContent(game.TextureAndContentLoader);
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        // Assigning by key means a later file whose node has the same Name
                        // replaces the earlier one.
                        nodes[node.Name] = node;
                        index++;
                        break;
                    default:
                        return false;
                }

                // Each file takes two waits: the read, then the asset load.
                if (index < files.Length)
                {
                    filename = files[index];
                    future = serializer.LoadNode<T>(filename);
                    current = future;
                    state = 1;
                    return true;
                }

                // Yielding a Result hands the dictionary to the scheduler as the task's value;
                // state 3 then reaches the default case and returns false.
                current = new Result(nodes);
                state = 3;
                return true;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// No resources are held; Finish only marks the iterator as done.
            /// </summary>
            void IDisposable.Dispose()
            {
                switch (state)
                {
                    case 1:
                    case 2:
                    case 3:
                        Finish();
                        break;
                }
            }

            /// <summary>
            /// Setting state to -1 makes any further MoveNext return false.
            /// </summary>
            private void Finish()
            {
                state = -1;
            }
        }

        private sealed partial class LoadCompiledContentFromDirectoryIterator<T> : IEnumerator<object>, IEnumerator, IDisposable where T : IContentNode
        {
            private object current;

            private int state;

            public Game game;

            /// <summary>
            /// Reads each file in place of the XML serializer used by the other loader.
            /// </summary>
            public ContentLoader loader;

            public string directory;

            public Dictionary<string, T> nodes;

            public string[] files;

            public string filename;

            public Squared.Task.Future<T> future;

            public T node;

            public int index;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            public LoadCompiledContentFromDirectoryIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// Reads each file of the directory through the loader, sets it up with the content
            /// path, loads its assets and collects it by name. The dictionary is the task's result.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        nodes = new Dictionary<string, T>();
                        // No filter here: every file in the directory is read, and an empty
                        // directory gives an empty dictionary.
                        files = Directory.GetFiles(directory);
                        index = 0;
                        break;
                    case 1:
                        state = -1;
                        node = future.Result;
                        node.Initialize(Path.GetFullPath(game.GetContentPath()));
                        current = node.LoadContent(game.TextureAndContentLoader);
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        nodes[node.Name] = node;
                        index++;
                        break;
                    default:
                        return false;
                }

                if (index < files.Length)
                {
                    filename = files[index];
                    // GetFiles returns paths that include the directory, so the loader receives
                    // each file's full path.
                    future = loader.LoadContent<T>(filename);
                    current = future;
                    state = 1;
                    return true;
                }

                // Same finish as the other loader: a Result carrying the dictionary, then false on
                // the next call.
                current = new Result(nodes);
                state = 3;
                return true;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Nothing to release; Finish only marks the iterator as done.
            /// </summary>
            void IDisposable.Dispose()
            {
                switch (state)
                {
                    case 1:
                    case 2:
                    case 3:
                        Finish();
                        break;
                }
            }

            private void Finish()
            {
                state = -1;
            }
        }
    }
}
