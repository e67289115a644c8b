/*
 * Drives the title menu by simulated key presses on the shared running game and checks what each
 * screen exposes. Choose captures the current top menu, presses Down until the wanted item is
 * selected, presses Enter, and then waits until a different menu is on top, so consecutive calls
 * walk into nested sub-menus. QuitTests calls Run itself and measures how quickly the loop ends.
 */
using System;
using System.Linq;
using LabyrinthModel;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    // The title menu and its sub-menus, driven by keys through the running game; each test starts and ends at the
    // title menu.
    public class GameTests {
        /// <summary>
        /// Read afresh on every access rather than cached, so after a key press it gives whatever
        /// menu is now on top, or null while none is.
        /// </summary>
        static Menu Menu {
            get { return TestGame.TopMenu; }
        }

        // Moves the selection down to the item with the given text and accepts it.
        static void Choose (string text) {
            // The menu is captured before any key press so that the wait after Enter can tell when
            // a new menu has replaced it.
            var menu = Menu;
            while (!(menu.Items[menu.SelectedIndex] is TextMenuItem) || ((TextMenuItem)menu.Items[menu.SelectedIndex]).Text != text)
                TestGame.Press(Keys.Down);
            TestGame.Press(Keys.Enter);
            TestGame.WaitUntil(() => Menu != menu);
        }

        static string Text (ExtendedString text) {
            // Joins every item's Text in order. Items with null Text, such as line breaks, add
            // nothing, because String.Concat treats null as empty. Two extended strings can then
            // be compared as plain text.
            return String.Concat(text.Items.Select(i => i.Text));
        }

        [Fact]
        public void StartShowsTheTitleMenu () {
            Assert.Equal("TitleScreen", Menu.Description);
            Assert.Equal(
                new[] { "New Game", "Load Game", "Help", "Options", "Achievements", "Credits", "Quit" },
                Menu.Items.OfType<TextMenuItem>().Select(i => i.Text).ToArray()
            );
        }

        [Fact]
        public void NewGameReachesTheChapterSelect () {
            Choose("New Game");
            var selector = TestGame.Game.Components.OfType<ChapterSelector>().Single();
            TestGame.Press(Keys.Escape);
            Assert.True(TestGame.WaitUntil(() => (Menu != null) && (Menu.Description == "TitleScreen")));
            Assert.False(TestGame.Game.GameRunning);
        }

        [Fact]
        public void OptionsAudioChangesTheVolume () {
            Choose("Options");
            Choose("Audio Options");
            var volume = TestGame.Game.Settings.SoundVolume;
            // Down followed by Left must lower SoundVolume, so the item one step below the first
            // in Audio Options is the sound volume control. The next assertion checks that the
            // audio system holds the same value as the settings.
            TestGame.Press(Keys.Down);
            TestGame.Press(Keys.Left);
            Assert.True(TestGame.Game.Settings.SoundVolume < volume);
            Assert.Equal(TestGame.Game.Settings.SoundVolume, TestGame.Game.Audio.SoundVolume);
            TestGame.Press(Keys.Escape);
            Assert.Equal("Options", Menu.Description);
            TestGame.Press(Keys.Escape);
            Assert.True(TestGame.WaitUntil(() => (Menu != null) && (Menu.Description == "TitleScreen")));
        }

        [Fact]
        public void HelpShowsTheControlsPage () {
            Choose("Help");
            Choose("Controls");
            var message = TestGame.Game.Components.OfType<Message>().Single();
            Assert.Equal(Text(TestGame.Game.GetString("Controls").Text), Text(message.Pages[0]));
            TestGame.Press(Keys.Enter);
            // Enter dismisses the message. The wait needs both the message gone and a menu back on
            // top before the Help menu is checked.
            Assert.True(TestGame.WaitUntil(() => !TestGame.Game.Components.OfType<Message>().Any() && (Menu != null)));
            Assert.Equal("Help", Menu.Description);
            TestGame.Press(Keys.Escape);
            Assert.True(TestGame.WaitUntil(() => (Menu != null) && (Menu.Description == "TitleScreen")));
        }
    }

    public class QuitTests {
        [Fact]
        public void QuitEndsTheRun () {
            var game = TestGame.Game;
            var menu = TestGame.TopMenu;
            while (((TextMenuItem)menu.Items[menu.SelectedIndex]).Text != "Quit")
                TestGame.Press(Keys.Down);
            TestGame.Press(Keys.Enter);
            var exiting = false;
            game.Exiting += (s, e) => exiting = true;
            // Run returns at once when the game was told to exit; otherwise the guard ends it after a while.
            var guard = new System.Threading.Timer((_) => game.Exit(), null, 10000, -1);
            var started = DateTime.UtcNow;
            game.Run();
            guard.Dispose();
            Assert.True(exiting);
            // The guard fires once (period -1) and only keeps Run from blocking forever. A run
            // ended by the guard at ten seconds still fails this five-second bound, so passing
            // shows that Quit itself ended the loop.
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
        }
    }
}
