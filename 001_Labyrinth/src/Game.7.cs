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
        private sealed partial class dc : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Hand-written iterator driving the title screen as a Squared.Task coroutine. Each
            /// yielded value in ahv is a future or task the scheduler waits on before calling
            /// MoveNext again, and ahw records which await to resume after. State 1 is "inside the
            /// menu loop", so Dispose still hides the logo picture while waiting.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return ahv;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return ahv;
                }
            }

            [DebuggerHidden]
            public dc(int initialState)
            {
                // A fresh instance starts at 0. -1 means finished, and any unknown state makes
                // MoveNext return false.
                ahw = initialState;
            }

            bool IEnumerator.MoveNext()
            {
                // m is set just before every normal return. If an exception escapes, m stays false
                // and the finally block disposes the iterator, which releases the logo picture.
                var m = false;
                try
                {
                    switch (ahw)
                    {
                        case 0:
                            // Set to -1 first so a throw during setup does not leave the iterator
                            // claiming a resumable state.
                            ahw = -1;
                            // Clearing the level leaves nothing behind the logo and menu while the
                            // title screen is up.
                            ahx.ApplyLevel(null);
                            ahx.MenuAlignment = new Vector2(0.5f, 0.8f);
                            ahy = true;
                            // aie keeps the picture handle. It must be disposed exactly once, on
                            // leaving the loop or in Dispose. The 0.35 height keeps the logo above
                            // the menu, which is anchored at 0.8.
                            aie = ahx.ShowPicture(ahx.Logo, new Vector2(0.5f, 0.35f));
                            // From here on the iterator counts as inside the loop, so Dispose will
                            // hide the picture.
                            ahw = 1;
                            break;
                        case 2:
                            // Reset to the loop state before acting on the choice, so a throw in
                            // any handler still lets Dispose hide the picture.
                            ahw = 1;
                            switch (aia.Result)
                            {
                                case "New Game":
                                    // State 3 resumes after the chapter screen. The title loop
                                    // ends only if a game actually started; cancelling comes back
                                    // here.
                                    ahv = ahx.ShowChapterSelectScreen();
                                    ahw = 3;
                                    m = true;
                                    return true;
                                case "Load Game":
                                    // Broadcast before loading so listeners see the request even
                                    // if no save exists.
                                    ahx.EventBus.Broadcast(ahx, "LoadGame", null);
                                    // Run(out aib) hands back the task and keeps its future in
                                    // aib, so state 4 can read whether a save was loaded.
                                    ahv = ahx.LoadSavedGame().Run(out aib);
                                    ahw = 4;
                                    m = true;
                                    return true;
                                case "Help":
                                    ahv = ahx.ShowHelpMenu();
                                    ahw = 6;
                                    m = true;
                                    return true;
                                case "Achievements":
                                    // Kept in aic so a later state can wait on this same message.
                                    // AutoClose|Passive lets it go away on its own without taking
                                    // input.
                                    aic =
                                        ahx.ShowMessage(
                                            "Loading achievements...", MessageStyle.AutoClose | MessageStyle.Passive);
                                    // No player id yet: wait 5 seconds (state 7) for one to arrive
                                    // before giving up. With an id the page opens at once and the
                                    // menu reappears.
                                    if (!ahx.EventReporter.PlayerId.HasValue)
                                    {
                                        ahv = new Sleep(5.0);
                                        ahw = 7;
                                        m = true;
                                        return true;
                                    }

                                    OpenAchievementsPage();
                                    break;
                                case "Credits":
                                    ahv = ahx.ShowMessage(ahx.GetString("Credits").Text, MessageStyle.Default);
                                    ahw = 10;
                                    m = true;
                                    return true;
                                case "Options":
                                    ahv = ahx.ShowOptionsMenu();
                                    ahw = 11;
                                    m = true;
                                    return true;
                                case "Quit":
                                    // Quit asks the game to exit, but ahy stays true, so the menu
                                    // is shown again on this pass.
                                    ahx.Quit();
                                    break;
                            }

                            break;
                        case 3:
                            ahw = 1;
                            // A cancelled chapter screen leaves GameRunning false, so the title
                            // menu loops again.
                            if (ahx.GameRunning)
                            {
                                ahy = false;
                            }

                            break;
                        case 4:
                            ahw = 1;
                            // True means a save was loaded: leave the title loop. Otherwise report
                            // it and return to the menu after the message (state 5).
                            if (aib.Result)
                            {
                                ahy = false;
                                break;
                            }

                            ahv = ahx.ShowMessage("No game to load.", MessageStyle.AutoClose);
                            ahw = 5;
                            m = true;
                            return true;
                        case 5:
                        // These states only wait for a sub-menu or message to finish and then show
                        // the title menu again.
                        case 6:
                        case 10:
                        case 11:
                            ahw = 1;
                            break;
                        case 7:
                            ahw = 1;
                            // Still no player id after the 5 second wait: wait for the "Loading"
                            // message to finish closing (state 8), then show the failure.
                            if (!ahx.EventReporter.PlayerId.HasValue)
                            {
                                ahv = aic;
                                ahw = 8;
                                m = true;
                                return true;
                            }

                            OpenAchievementsPage();
                            break;
                        case 8:
                            ahw = 1;
                            // By now the passive loading message has closed, so this error does
                            // not stack on top of it.
                            ahv = ahx.ShowMessage(
                                "Could not load achievements.\nCheck your internet connection and try again.", 
                                MessageStyle.Default);
                            ahw = 9;
                            m = true;
                            return true;
                        case 9:
                            ahw = 1;
                            // The id may have arrived while the error was on screen, so check once
                            // more before giving up.
                            if (ahx.EventReporter.PlayerId.HasValue)
                            {
                                OpenAchievementsPage();
                            }

                            break;
                        default:
                            m = true;
                            return false;
                    }

                    // ahy is the loop flag. It is cleared only when a game starts or loads. The
                    // menu list is rebuilt each pass, and the chosen string is matched against
                    // these same literals in state 2.
                    if (ahy)
                    {
                        aid = new List<object>();
                        aid.Add("New Game");
                        aid.Add("Load Game");
                        aid.Add("Help");
                        aid.Add("Options");
                        aid.Add("Achievements");
                        aid.Add("Credits");
                        aid.Add("Quit");
                        ahz = aid;
                        // aia gets the menu's string result. A null or unmatched result falls
                        // through and the menu is simply shown again.
                        ahv = ahx.ShowMenu("TitleScreen", ahz).Run(out aia);
                        ahw = 2;
                        m = true;
                        return true;
                    }

                    // Normal exit: hide the logo and put the menu alignment back to center for
                    // later menus. FinallyHidePicture sets the state to -1 first, so a later
                    // Dispose will not hide it twice.
                    FinallyHidePicture();
                    ahx.MenuAlignment = new Vector2(0.5f, 0.5f);
                    m = true;
                    return false;
                }
                finally
                {
                    if (!m)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
                // Only states that have shown the logo (1–11) own the picture. State 0 or -1 has
                // nothing to release.
                switch (ahw)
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
            /// Marking the iterator finished before disposing keeps Dispose from hiding the picture
            /// a second time.
            /// </summary>
            private void FinallyHidePicture()
            {
                ahw = -1;
                aie.Dispose();
            }

            /// <summary>
            /// Only call this when PlayerId.HasValue, since .Value throws otherwise. The player id
            /// and secret are put into the query string unescaped.
            /// </summary>
            private void OpenAchievementsPage()
            {
                Process.Start(
                    string.Format(
                        "{2}player/register?playerId={0}&playerSecret={1}", 
                        ahx.EventReporter.PlayerId.Value, ahx.EventReporter.PlayerSecret,
                        System.Configuration.ConfigurationManager.AppSettings["StatsPageRoot"] ?? "http://stats.example/"));
            }
        }

        private sealed partial class dc
        {
            private object ahv;

            private int ahw;

            public Game ahx;

            public bool ahy;

            public IEnumerable<object> ahz;

            public Squared.Task.Future<string> aia;

            public Squared.Task.Future<bool> aib;

            public Squared.Task.Future aic;

            public List<object> aid;

            public Finally aie;
        }

        /// <summary>
        /// Help menu coroutine. It loops the Help menu until "Go Back" or any result it does not
        /// recognise, and after each text page closes it shows the menu again.
        /// </summary>
        private sealed class de : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game aik;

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
            public de(int initialState)
            {
                state = initialState;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        options = new object[3] { "Go Back", "Controls", "Gameplay Tips" };
                        running = true;
                        break;
                    case 1:
                        state = -1;
                        // A null, "Go Back" or unknown choice falls to running = false, which ends
                        // the menu.
                        switch (choice.Result)
                        {
                            case "Controls":
                                current = aik.ShowMessage(aik.GetString("Controls").Text, MessageStyle.Default);
                                state = 2;
                                return true;
                            case "Gameplay Tips":
                                // Gameplay tips use the multi-page form of the string. Controls
                                // use a single text.
                                current = aik.ShowMessage(aik.GetString("GameplayTips").Pages, MessageStyle.Default);
                                state = 3;
                                return true;
                        }

                        running = false;
                        break;
                    case 2:
                    case 3:
                        state = -1;
                        break;
                    default:
                        return false;
                }

                if (running)
                {
                    current = aik.ShowMenu("Help", options).Run(out choice);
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
        /// Turns ChapterSelector callbacks into one future. A null result means cancelled. Only one
        /// of Select or Cancel can run, since a Future can take a result only once.
        /// </summary>
        private sealed class ChapterChoice
        {
            public Squared.Task.Future<ChapterInfo> future;

            public void Select(ChapterInfo c)
            {
                future.SetResult(c, null);
            }

            public void Cancel()
            {
                future.SetResult((ChapterInfo)null, (Exception)null);
            }
        }

        /// <summary>
        /// Chapter select coroutine. It shows the selector component, waits for a pick, then
        /// switches level behind a progress overlay that is always hidden afterwards.
        /// </summary>
        private sealed class dg : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game ais;

            public List<ChapterInfo> chapters;

            public ChapterSelector selector;

            public List<ChapterInfo> chapterList;

            public ChapterInfo reservoir;

            public ChapterInfo aqueducts;

            public ChapterInfo mausoleum;

            public ChapterChoice selection;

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
            public dg(int initialState)
            {
                state = initialState;
            }

            bool IEnumerator.MoveNext()
            {
                var m = false;
                bool @bool;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            selection = new ChapterChoice();
                            chapterList = new List<ChapterInfo>();
                            reservoir = new ChapterInfo();
                            reservoir.Description = ais.GetString("Chapter_Resevoir").Text;
                            reservoir.LevelFilename = "troupe.level";
                            chapterList.Add(reservoir);
                            aqueducts = new ChapterInfo();
                            aqueducts.Description = ais.GetString("Chapter_Aqueducts").Text;
                            aqueducts.LevelFilename = "aqueduct.level";
                            chapterList.Add(aqueducts);
                            mausoleum = new ChapterInfo();
                            mausoleum.Description = ais.GetString("Chapter_Mausoleum").Text;
                            mausoleum.LevelFilename = "drowned_queen_arena.level";
                            chapterList.Add(mausoleum);
                            // The order here is the order the chapters appear on screen.
                            chapters = chapterList;
                            selection.future = new Squared.Task.Future<ChapterInfo>();
                            selector = new ChapterSelector(ais, chapters.ToArray());
                            selector.OnChapterSelect = selection.Select;
                            selector.OnClose = selection.Cancel;
                            // The selector is only added here. This coroutine never removes it.
                            ais.Components.Add(selector);
                            current = selection.future;
                            state = 1;
                            m = true;
                            return true;
                        case 1:
                            state = -1;
                            // A null Result means the selector was closed, so nothing starts and
                            // GameRunning stays unchanged for the title screen.
                            if (selection.future.Result != null)
                            {
                                progress = ais.ShowProgress();
                                // State 2 is set while the progress overlay is up, so an exception
                                // or Dispose before the level switch still hides it.
                                state = 2;
                                ais.EventBus.Broadcast(ais, "NewGame", null);
                                // The file name comes from the ChapterInfo fixed above, not from
                                // user input. The true argument is passed straight to SwitchLevel.
                                current = ais.SwitchLevel(selection.future.Result.LevelFilename, true);
                                state = 3;
                                m = true;
                                return true;
                            }

                            break;
                        case 3:
                            // Back to 2 so that, if hiding throws, Dispose still knows the overlay
                            // is owned. FinallyHideProgress then sets -1.
                            state = 2;
                            FinallyHideProgress();
                            break;
                    }

                    @bool = false;
                    m = true;
                }
                finally
                {
                    if (!m)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }

                return @bool;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
                // Only states 2 and 3 hold a live progress handle.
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

            private void FinallyHideProgress()
            {
                state = -1;
                progress.Dispose();
            }
        }

        /// <summary>
        /// Debug level picker. It lists every *.level file in the content root, with "Go Back"
        /// first, and starts the chosen one.
        /// </summary>
        private sealed class dh : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game aje;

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
            public dh(int initialState)
            {
                state = initialState;
            }

            bool IEnumerator.MoveNext()
            {
                var m = false;
                bool @bool;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            levelNames = new List<string>();
                            levelNames.Add("Go Back");
                            // The list is built from the disk as it stands now. An empty folder
                            // shows only "Go Back".
                            levelFiles = Directory.GetFiles(aje.Content.RootDirectory, "*.level");
                            var array = levelFiles;
                            for (var i = 0; i < array.Length; i++)
                            {
                                var text = array[i];
                                // The extension is removed for display and added back on
                                // selection, so a name with extra dots still finds its own file.
                                levelNames.Add(Path.GetFileNameWithoutExtension(text));
                            }

                            current = aje.ShowMenu("LevelSelect", levelNames.ToArray()).Run(out choice);
                            state = 2;
                            m = true;
                            return true;
                        case 2:
                            {
                                state = -1;
                                var selected = choice.Result;
                                // A null or empty result counts as going back.
                                if (selected != "Go Back" && !string.IsNullOrEmpty(selected))
                                {
                                    progress = aje.ShowProgress();
                                    // Same ownership pattern as the chapter picker: state 3 means
                                    // the overlay is up and must be hidden.
                                    state = 3;
                                    aje.EventBus.Broadcast(aje, "NewGame", null);
                                    current = aje.SwitchLevel(selected + ".level", true);
                                    state = 4;
                                    m = true;
                                    return true;
                                }

                                break;
                            }

                        case 4:
                            state = 3;
                            FinallyHideProgress();
                            break;
                    }

                    @bool = false;
                    m = true;
                }
                finally
                {
                    if (!m)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }

                return @bool;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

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
        /// Options root menu. It loops until Go Back, then always saves settings once (state 5)
        /// before finishing, so the sub-menus can change settings directly.
        /// </summary>
        private sealed class di : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game ajm;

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
            public di(int initialState)
            {
                state = initialState;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        options = new object[4] { "Go Back", "Gameplay Options", "Video Options", "Audio Options" };
                        running = true;
                        break;
                    case 1:
                        state = -1;
                        switch (choice.Result)
                        {
                            case "Gameplay Options":
                                current = ajm.ShowGameplayOptionsMenu();
                                state = 2;
                                return true;
                            case "Video Options":
                                current = ajm.ShowVideoOptionsMenu();
                                state = 3;
                                return true;
                            case "Audio Options":
                                current = ajm.ShowAudioOptionsMenu();
                                state = 4;
                                return true;
                        }

                        running = false;
                        break;
                    case 2:
                    case 3:
                    case 4:
                        state = -1;
                        break;
                    case 5:
                        state = -1;
                        return false;
                    default:
                        return false;
                }

                if (running)
                {
                    current = ajm.ShowMenu("Options", options).Run(out choice);
                    state = 1;
                    return true;
                }

                // Saving happens only here on the way out. Changes made while the menus are open
                // are not saved until the user backs out.
                current = ajm.SaveSettings();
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
        /// Gameplay options menu. The items edit Settings at once through delegates, and the menu
        /// result is ignored.
        /// </summary>
        private sealed class dj : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game ajs;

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
            public dj(int initialState)
            {
                state = initialState;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        var array = new object[4];
                        array[0] = "Go Back";
                        hintsToggle = new ToggleMenuItem();
                        hintsToggle.Text = "Show Hints";
                        hintsToggle.GetValue =
                            delegate
                                {
                                    return ajs.Settings.EnableHints;
                                };
                        hintsToggle.Toggle =
                            delegate
                                {
                                    ajs.Settings.EnableHints = !ajs.Settings.EnableHints;
                                };
                        array[1] = hintsToggle;
                        hudPositionSlider = new SliderMenuItem();
                        hudPositionSlider.Text = "HUD Position";
                        hudPositionSlider.GetValue =
                            delegate
                                {
                                    // Shown on a 0–1 scale: the setting is kept in 0–0.5, so 0.25
                                    // shows as 0.5.
                                    return ajs.Settings.HUDDistanceFromEdge/0.5f;
                                };
                        hudPositionSlider.SetValue =
                            delegate(float value)
                                {
                                    // Maps back and clamps, e.g. slider 1.2 → 0.6 → 0.5. The clamp
                                    // guards against out-of-range slider values.
                                    ajs.Settings.HUDDistanceFromEdge = MathHelper.Clamp(value*0.5f, 0f, 0.5f);
                                };
                        hudPositionSlider.AdjustSpeed = 0.025f;
                        array[2] = hudPositionSlider;
                        hudSizeSlider = new SliderMenuItem();
                        hudSizeSlider.Text = "HUD Size";
                        hudSizeSlider.GetValue =
                            delegate
                                {
                                    // HUDSize is shown moved down by 0.5, e.g. a size of 1.0 shows
                                    // as 0.5. There is no clamp, so the range depends on the
                                    // slider.
                                    return ajs.Settings.HUDSize - 0.5f;
                                };
                        hudSizeSlider.SetValue =
                            delegate(float value)
                                {
                                    ajs.Settings.HUDSize = (value + 0.5f);
                                };
                        hudSizeSlider.AdjustSpeed = 0.05f;
                        array[3] = hudSizeSlider;
                        items = array;
                        current = ajs.ShowMenu("GameplayOptions", items);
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
        /// Video options menu. The resolution list and toggles call Game members, and wrap is off
        /// so the list stops at its ends.
        /// </summary>
        private sealed class dk : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game ajz;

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
            public dk(int initialState)
            {
                state = initialState;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        var array = new object[5];
                        array[0] = "Go Back";
                        resolutionList = new ScrollListMenuItem<DisplayResolution>();
                        resolutionList.GetItems = ajz.GetDisplayResolutions;
                        resolutionList.GetSelectedIndex = ajz.GetDesiredDisplayResolution;
                        resolutionList.SetSelectedIndex = ajz.SetDesiredDisplayResolution;
                        resolutionList.Wrap = false;
                        array[1] = resolutionList;
                        fullscreenToggle = new ToggleMenuItem();
                        fullscreenToggle.Text = "Fullscreen";
                        fullscreenToggle.GetValue = ajz.GetFullscreenState;
                        fullscreenToggle.Toggle = ajz.ToggleFullscreen;
                        array[2] = fullscreenToggle;
                        frameSkipToggle = new ToggleMenuItem();
                        frameSkipToggle.Text = "Halve Framerate";
                        frameSkipToggle.GetValue = ajz.GetFrameSkipState;
                        frameSkipToggle.Toggle = ajz.ToggleFrameSkip;
                        array[3] = frameSkipToggle;
                        verticalSyncToggle = new ToggleMenuItem();
                        verticalSyncToggle.Text = "Vertical Sync";
                        verticalSyncToggle.GetValue = ajz.GetVerticalSyncState;
                        verticalSyncToggle.Toggle = ajz.ToggleVerticalSync;
                        array[4] = verticalSyncToggle;
                        items = array;
                        current = ajz.ShowMenu("VideoOptions", items);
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
        /// Audio options menu. Each slider sets the Settings value and the live Audio volume
        /// together, so the change is heard at once.
        /// </summary>
        private sealed class dl : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game akh;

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
            public dl(int initialState)
            {
                state = initialState;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        var array = new object[3];
                        array[0] = "Go Back";
                        soundSlider = new SliderMenuItem();
                        soundSlider.Text = "Sound Volume";
                        soundSlider.GetValue =
                            delegate
                                {
                                    return akh.Settings.SoundVolume;
                                };
                        soundSlider.SetValue =
                            delegate(float value)
                                {
                                    akh.Audio.SoundVolume = (akh.Settings.SoundVolume = value);
                                };
                        array[1] = soundSlider;
                        musicSlider = new SliderMenuItem();
                        musicSlider.Text = "Music Volume";
                        musicSlider.GetValue =
                            delegate
                                {
                                    return akh.Settings.MusicVolume;
                                };
                        musicSlider.SetValue =
                            delegate(float value)
                                {
                                    akh.Audio.MusicVolume = (akh.Settings.MusicVolume = value);
                                };
                        array[2] = musicSlider;
                        items = array;
                        current = akh.ShowMenu("AudioOptions", items);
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
        /// Reloads content in order: tilesets, then sprites, then audio. The first failure is shown
        /// as a message and stops the rest, so audio is reloaded only if both earlier loads
        /// succeed.
        /// </summary>
        private sealed class dp : IEnumerator<object>, IEnumerator, IDisposable
        {
            private object current;

            private int state;

            public Game ako;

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
            public dp(int initialState)
            {
                state = initialState;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // Waits for queued draw work so that content is not replaced while the
                        // draw thread may still be using it.
                        if (ako.UseThreadedDraw)
                        {
                            ako._DrawThread.WaitForPendingWork();
                        }

                        // The same loadResult field is used again for sprites, which is fine
                        // because each result is checked before the next Run.
                        current = ako.LoadContentCoroutine(ako.ContentLoader, false).Run(out loadResult);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        if (loadResult.Failed)
                        {
                            current = ako.ShowMessage(ako.TaskErrorToString(loadResult.Error), MessageStyle.Default);
                            state = 2;
                            return true;
                        }

                        current = ako.LoadSpriteSheetsCoroutine(ako.ContentLoader, false).Run(out loadResult);
                        state = 3;
                        return true;
                    case 3:
                        state = -1;
                        if (loadResult.Failed)
                        {
                            current = ako.ShowMessage(ako.TaskErrorToString(loadResult.Error), MessageStyle.Default);
                            state = 4;
                            return true;
                        }

                        // Audio loads the settings file from the content path, and it must be set
                        // before LoadContent.
                        ako.Audio.SettingsPath = ako.GetContentPath() + "\\audio.xgs";
                        ako.Audio.LoadContent();
                        return false;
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

        private sealed partial class dq<T> : IEnumerator<object>, IEnumerator, IDisposable where T : IContentNode
        {
            private object akq;

            private int akr;

            public Game aks;

            public string directory;

            public string filter;

            public Dictionary<string, T> akt;

            public string[] aku;

            public XmlNodeSerializer akv;

            public string akw;

            public Squared.Task.Future<T> akx;

            public T aky;

            public XmlNodeSerializer akz;

            public string[] ala;

            public int alb;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return akq;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return akq;
                }
            }

            [DebuggerHidden]
            public dq(int initialState)
            {
                akr = initialState;
            }

            /// <summary>
            /// Reads each file of the directory that matches the filter as a node, sets it up
            /// with the content path, loads its assets and collects it by name. The dictionary is
            /// the task's result.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (akr)
                {
                    case 0:
                        akr = -1;
                        akt = new Dictionary<string, T>();
                        aku = Directory.GetFiles(directory, filter);
                        akv = new XmlNodeSerializer { StreamOpener = File.OpenRead, TypeResolver = TypeResolver };
                        ala = aku;
                        alb = 0;
                        break;
                    case 1:
                        akr = -1;
                        aky = akx.Result;
                        aky.Initialize(Path.GetFullPath(aks.GetContentPath()));
                        akq = aky.LoadContent(aks.TextureAndContentLoader);
                        akr = 2;
                        return true;
                    case 2:
                        akr = -1;
                        akt[aky.Name] = aky;
                        alb++;
                        break;
                    default:
                        return false;
                }

                if (alb < ala.Length)
                {
                    akw = ala[alb];
                    akx = akv.LoadNode<T>(akw);
                    akq = akx;
                    akr = 1;
                    return true;
                }

                akq = new Result(akt);
                akr = 3;
                return true;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
                // States 1–3 are the resumable waits. Dispose only marks the iterator finished,
                // because there is nothing else to release.
                switch (akr)
                {
                    case 1:
                    case 2:
                    case 3:
                        alc();
                        break;
                }
            }

            private void alc()
            {
                akr = -1;
            }
        }

        private sealed partial class dr<T> : IEnumerator<object>, IEnumerator, IDisposable where T : IContentNode
        {
            private object ald;

            private int ale;

            public Game alf;

            public ContentLoader loader;

            public string directory;

            public Dictionary<string, T> alg;

            public string[] alh;

            public string ali;

            public Squared.Task.Future<T> alj;

            public T alk;

            public string[] all;

            public int alm;

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return ald;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return ald;
                }
            }

            [DebuggerHidden]
            public dr(int initialState)
            {
                ale = initialState;
            }

            /// <summary>
            /// Reads each file of the directory through the loader, sets it up with the content
            /// path, loads its assets and collects it by name. The dictionary is the task's result.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (ale)
                {
                    case 0:
                        ale = -1;
                        alg = new Dictionary<string, T>();
                        alh = Directory.GetFiles(directory);
                        all = alh;
                        alm = 0;
                        break;
                    case 1:
                        ale = -1;
                        alk = alj.Result;
                        alk.Initialize(Path.GetFullPath(alf.GetContentPath()));
                        ald = alk.LoadContent(alf.TextureAndContentLoader);
                        ale = 2;
                        return true;
                    case 2:
                        ale = -1;
                        alg[alk.Name] = alk;
                        alm++;
                        break;
                    default:
                        return false;
                }

                if (alm < all.Length)
                {
                    ali = all[alm];
                    alj = loader.LoadContent<T>(ali);
                    ald = alj;
                    ale = 1;
                    return true;
                }

                ald = new Result(alg);
                ale = 3;
                return true;
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
                switch (ale)
                {
                    case 1:
                    case 2:
                    case 3:
                        aln();
                        break;
                }
            }

            private void aln()
            {
                ale = -1;
            }
        }
    }
}
