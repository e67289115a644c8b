using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Squared.Task;
using Xunit;

namespace Labyrinth.Tests {
    // Settings and saved games through the game's own menus and coroutines; the storage device is TestGame's temp folder.
    public class SavingTests {
        static Game Game {
            get { return TestGame.Game; }
        }

        // Runs a coroutine on the game's scheduler, stepping frames until it ends.
        static Future Run (IEnumerator<object> task) {
            var f = Game.Scheduler.Start(task);
            Assert.True(TestGame.WaitUntil(() => f.Completed), "the task never finished");
            Assert.Null(f.Error);
            return f;
        }

        // Moves the selection of the top menu down to the item with the given text and accepts it.
        static void Choose (string text) {
            var menu = TestGame.TopMenu;
            while (((TextMenuItem)menu.Items[menu.SelectedIndex]).Text != text)
                TestGame.Press(Keys.Down);
            TestGame.Press(Keys.Enter);
            TestGame.WaitUntil(() => TestGame.TopMenu != menu);
        }

        // Opens the pause menu of the running level (starting a new game first if none runs).
        static void Pause () {
            if (!Game.GameRunning)
                TestGame.StartNewGame();
            TestGame.Press(Keys.Escape);
            Assert.True(TestGame.WaitUntil(() => (TestGame.TopMenu != null) && (TestGame.TopMenu.Description == "Pause")));
        }

        [Fact]
        public void OptionIsSavedWhenTheOptionsMenuClosesAndLoadsBack () {
            var file = Path.Combine(TestGame.Storage, "Inferus Settings", "settings.xml");
            File.Delete(file);
            Pause();
            Choose("Options");
            Choose("Audio Options");
            TestGame.Press(Keys.Down);
            TestGame.Press(Keys.Left);
            var volume = Game.Settings.SoundVolume;
            Assert.NotEqual(new GameSettings().SoundVolume, volume);
            TestGame.Press(Keys.Escape);
            TestGame.Press(Keys.Escape);
            Assert.True(TestGame.WaitUntil(() => File.Exists(file) && (TestGame.TopMenu != null) && (TestGame.TopMenu.Description == "Pause")));
            TestGame.Press(Keys.Escape);

            // What a new start reads: the defaults replaced by the saved file, and applied.
            Game.Settings = new GameSettings();
            Game.Audio.SoundVolume = 0;
            Run(Game.LoadSettings());
            Assert.Equal(volume, Game.Settings.SoundVolume);
            Assert.Equal(volume, Game.Audio.SoundVolume);
        }

        [Fact]
        public void SavedGameBringsBackTheLevelPlaceStateAndTime () {
            var file = Path.Combine(TestGame.Storage, "Inferus Saved Games", "game.sav");
            File.Delete(file);
            // The game stands still while paused: Aram is moved and the switch thrown, and that is what is saved.
            Pause();
            Game.Aram.Position += new Vector2(40, 0);
            var sw = Game.RuntimeLevel.Geometry.OfType<RuntimeSwitch>().First();
            sw.State = !sw.State;
            var level = Game.Level.Filename;
            var position = Game.Aram.Position;
            var state = sw.State;
            var time = Game.GameTime.CurrentTime;
            Choose("Save Game");
            Assert.True(TestGame.WaitUntil(() => File.Exists(file) && (TestGame.TopMenu != null) && (TestGame.TopMenu.Description == "Pause")));
            TestGame.Press(Keys.Escape);

            Run(Game.SwitchLevel("aqueduct.level", true));
            Assert.NotEqual(level, Game.Level.Filename);

            using (Game.Pause()) {
                Assert.Equal(true, Run(Game.LoadSavedGame()).Result);
                Assert.Equal(level, Game.Level.Filename);
                Assert.Equal(position, Game.Aram.Position);
                Assert.Equal(state, Game.RuntimeLevel.Geometry.OfType<RuntimeSwitch>().First().State);
                Assert.Equal(time, Game.GameTime.CurrentTime);
            }
        }
    }

    // Load Game on a storage device that holds no saved game.
    public class NoSavedGameTests {
        [Fact]
        public void LoadGameWithNoSaveShowsTheMessage () {
            TestGame.Press(Keys.Down);
            TestGame.Press(Keys.Enter);
            Assert.True(TestGame.WaitUntil(() => TestGame.Game.Components.OfType<Message>().Any()));
            var message = TestGame.Game.Components.OfType<Message>().Single();
            Assert.Equal("No game to load.", String.Concat(message.Pages[0].Items.Select(i => i.Text)));
            Assert.False(TestGame.Game.GameRunning);
        }
    }

    // The event tallies are saved as the game ends and load back at the next start.
    public class EventTallyTests {
        [Fact]
        public void TalliesSavedAtExitLoadBack () {
            var game = TestGame.Game;
            Assert.True(TestGame.WaitUntil(() => (game.AchievementTracker.Events != null) && (game.AchievementTracker.Achievements != null)));
            var scheduler = new TaskScheduler();

            // With no storage device nothing is saved, and the tally counted so far stays.
            var tally = game.AchievementTracker.Events;
            var device = typeof(Game).GetField("_StorageDevice", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var storage = device.GetValue(game);
            device.SetValue(game, null);
            scheduler.WaitFor(scheduler.Start(game.AchievementTracker.SaveEventData()));
            device.SetValue(game, storage);
            Assert.Same(tally, game.AchievementTracker.Events);

            TestGame.StartNewGame();
            game.Exit();
            game.Run();
            game.Dispose();
            Assert.True(File.Exists(Path.Combine(TestGame.Storage, "Inferus Saved Games", "events.xml")));

            var tracker = new Framework.AchievementTracker(game);
            scheduler.WaitFor(scheduler.Start(tracker.LoadEventData()));
            Assert.Equal(1, tracker.Events["NewGame"].Count);
            Assert.Equal(1, tracker.Events["ChapterSelected"].Count);
        }
    }
}
