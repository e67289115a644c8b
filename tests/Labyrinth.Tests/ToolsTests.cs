/*
 * These tests drive the debug and maintenance tools through the one shared TestGame, pressing keys
 * frame by frame and reading game state back, sometimes through reflection on private fields. Each
 * game test first calls EnsureLevel, because whatever level, menu or dialogue an earlier test left
 * behind carries over. Menus are navigated by pressing Down until the wanted item is selected,
 * then Enter, then waiting for the next menu's Description. The battery test and the batch render
 * test are separate classes. The batch render test runs in a child process, so it gets a Game and
 * storage folder of its own.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Labyrinth.Framework;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    // The debug and maintenance tools, used through their keys in the running game.
    public class ToolsTests {
        static Game G {
            get { return TestGame.Game; }
        }

        /// <summary>
        /// Starts a new game if none runs, and switches only when the current level's file name
        /// ends differently. Because the match is on the end of the name, a Filename that carries a
        /// folder path still matches. A test that finds its level already loaded reuses it as it
        /// is.
        /// </summary>
        static void EnsureLevel (string filename) {
            if (!G.GameRunning)
                TestGame.StartNewGame();
            if (!G.Level.Filename.EndsWith(filename)) {
                // SwitchLevel runs as a scheduled task that only advances while frames tick, which
                // is why WaitUntil, which steps frames, is used to wait for it.
                G.Scheduler.Start(G.SwitchLevel(filename, true));
                Assert.True(TestGame.WaitUntil(() => G.Level.Filename.EndsWith(filename)), "no " + filename);
            }
            // A level's dialogue takes all keys until it is read.
            for (int i = 0; (i < 50) && G.Components.OfType<Dialogue>().Any(); i++)
                TestGame.Press(Keys.Enter);
        }

        // Moves the selection of the top menu to the item with the given text.
        static TextMenuItem Select (string text) {
            // The loop presses Down at most once per item, so a text that is not in the menu ends
            // in the assertion below instead of looping forever. For example, if the target sits
            // two items below the selection, it takes two presses.
            var menu = TestGame.TopMenu;
            for (int i = 0; (i < menu.Items.Count) && (((TextMenuItem)menu.Items[menu.SelectedIndex]).Text != text); i++)
                TestGame.Press(Keys.Down);
            var item = (TextMenuItem)menu.Items[menu.SelectedIndex];
            Assert.Equal(text, item.Text);
            return item;
        }

        static Menu OpenDebugMenu () {
            TestGame.Press(Keys.F12);
            // The wait is only 5 seconds, because the debug menu needs no content load. Its
            // Description of "Debug" tells it apart from any other menu.
            Assert.True(TestGame.WaitUntil(() => (TestGame.TopMenu != null) && (TestGame.TopMenu.Description == "Debug"), 5), "no debug menu");
            return TestGame.TopMenu;
        }

        [Fact]
        public void DebugMenuTogglesSwitchTheirDrawFlags () {
            EnsureLevel("troupe.level");
            var menu = OpenDebugMenu();
            // Each case pairs a toggle's text with the DrawFlags bits it should set. Debug Drawing
            // sets two bits at once.
            var cases = new[] {
                Tuple.Create("Debug Drawing", DrawFlags.DebugGeometry | DrawFlags.DebugEntities),
                Tuple.Create("Tile Debug Drawing", DrawFlags.DebugTiles),
                Tuple.Create("HUD Debug Drawing", DrawFlags.DebugHUD)
            };
            foreach (var c in cases) {
                var item = (ToggleMenuItem)Select(c.Item1);
                TestGame.Press(Keys.Enter);
                Assert.True(item.GetValue());
                // Masking with the case's bits checks that every one of them is set, while other
                // bits may be set too. For Debug Drawing, both DebugGeometry and DebugEntities
                // must be on.
                Assert.Equal(c.Item2, G.GlobalDrawFlags & c.Item2);
                // Lets a few frames run with the flag set before it is turned off again.
                TestGame.Step(3);
                TestGame.Press(Keys.Enter);
                Assert.False(item.GetValue());
                // After each toggle goes off, only World remains. This shows that a toggle clears
                // exactly its own bits and that nothing from an earlier case is left on.
                Assert.Equal(DrawFlags.World, G.GlobalDrawFlags);
            }
            TestGame.Press(Keys.Escape);
            // The menu paused the game, so closing it must both remove the menu component and
            // unpause the game.
            Assert.True(TestGame.WaitUntil(() => !G.Components.Contains(menu) && !G.Paused, 5));
        }

        [Fact]
        public void LevelSelectLoadsTheChosenLevel () {
            EnsureLevel("troupe.level");
            OpenDebugMenu();
            Select("Level Select");
            TestGame.Press(Keys.Enter);
            Assert.True(TestGame.WaitUntil(() => TestGame.TopMenu.Description == "LevelSelect", 5));
            // The item text is the level name without its .level extension, while the check below
            // matches the full file name.
            Select("aqueduct");
            TestGame.Press(Keys.Enter);
            // A loaded level with no menu left on top shows that the choice both switched the
            // level and closed the selector.
            Assert.True(TestGame.WaitUntil(() => G.Level.Filename.EndsWith("aqueduct.level") && (TestGame.TopMenu == null)));
        }

        [Fact]
        public void SpriteViewerPlaysTheChosenSprite () {
            EnsureLevel("troupe.level");
            OpenDebugMenu();
            Select("Sprite Viewer");
            TestGame.Press(Keys.Enter);
            Assert.True(TestGame.WaitUntil(() => TestGame.TopMenu.Description == "SpriteViewer", 5));
            var menu = TestGame.TopMenu;
            // The viewer's first three items are read by position: the sprite display, the sprite
            // name and the animation name.
            var display = (SpriteEntity)menu.Items[0];
            var sprites = (TextMenuItem)menu.Items[1];
            var animations = (TextMenuItem)menu.Items[2];
            Assert.Equal(G.Sprites.Keys.First(), sprites.Text);

            // Down then Right steps the sprite name from the first key of G.Sprites to the second.
            // The assertions then check that the display follows the name and that the animation
            // resets to the new sprite's first one.
            TestGame.Press(Keys.Down);
            TestGame.Press(Keys.Right);
            TestGame.Step(3);
            Assert.Equal(G.Sprites.Keys.ElementAt(1), sprites.Text);
            Assert.Equal(sprites.Text, display.SpriteName);
            Assert.Equal(G.Sprites[sprites.Text].Animations.Keys.First(), animations.Text);
            Assert.NotNull(display.Animator.Group);
            TestGame.Press(Keys.Escape);
            Assert.True(TestGame.WaitUntil(() => (TestGame.TopMenu == null) && !G.Paused, 5));
        }

        // The event overlay keeps listing game bus events after a level change, and hides when the
        // level goes away (the title screen).
        [Fact]
        public void EventOverlayFollowsLevelChanges () {
            EnsureLevel("troupe.level");
            G.EventOverlay.Visible = true;
            // The event log is private, so it is read by reflection. newest takes the Text field
            // of the log's first entry, which makes the test depend on the newest entry sitting at
            // the front.
            var log = (IEnumerable)typeof(EventOverlay).GetField("_EventLog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(G.EventOverlay);
            Func<string> newest = () => (string)log.Cast<object>().Select(o => o.GetType().GetField("Text").GetValue(o)).First();

            EnsureLevel("aqueduct.level");
            // The broadcast is made after the level change, so its appearance in the log shows the
            // overlay still listens on the game bus.
            G.EventBus.Broadcast(G, "Probe");
            Assert.Equal("G game:Probe ", newest());

            G.Scheduler.Start(G.ShowTitleScreen());
            Assert.True(TestGame.WaitUntil(() => !G.GameRunning && (TestGame.TopMenu != null), 10));
            // Nothing in this test hides the overlay itself, so its being hidden comes from the
            // game reaching the title screen.
            Assert.False(G.EventOverlay.Visible);
        }

        // F6 reloads the tilesets, sprites and audio from the content path; the running level's
        // tiles use the new tilesets.
        [Fact]
        public void ReloadReplacesTilesetsInTheRunningLevel () {
            EnsureLevel("drowned_queen_arena.level");
            var oldTilesets = G.Tilesets;
            var oldSprites = G.Sprites;
            var audioReloaded = false;
            // The subscription is disposed when the using block ends, so later tests do not keep
            // setting a stale local. AudioReloaded is taken as the sign that the whole reload has
            // finished.
            using (G.EventBus.Subscribe(G, "AudioReloaded", (e) => audioReloaded = true)) {
                TestGame.Press(Keys.F6);
                Assert.True(TestGame.WaitUntil(() => audioReloaded, 20), "no reload");
            }
            // NotSame checks that new collections were built, rather than the old ones being
            // refilled in place.
            Assert.NotSame(oldSprites, G.Sprites);
            Assert.NotSame(oldTilesets, G.Tilesets);

            // Both key lists are sorted, so the comparison ignores dictionary order and checks
            // only that the same tilesets exist.
            Assert.Equal(oldTilesets.Keys.OrderBy(k => k), G.Tilesets.Keys.OrderBy(k => k));
            var tiles = G.RuntimeLevel.Layers.SelectMany(l => l).ToArray();
            Assert.NotEmpty(tiles);
            // Every tile of every layer must point at the entry in the new tileset, looked up by
            // its TilesetId and TileId. A tile still holding the old tileset's entry would fail
            // Assert.Same.
            foreach (var tile in tiles)
                Assert.Same(G.Tilesets[tile.LevelTile.TilesetId].Tiles[tile.TileId], tile.TileInfo);
        }

        // Alt and Enter go down and up together (Alt alone is Jump, which is also Accept).
        static void AltEnter () {
            // Both keys go down in the same frame, so the game sees the combination and not a lone
            // Alt.
            Keyboard.PressedKeys.Add(Keys.LeftAlt);
            Keyboard.PressedKeys.Add(Keys.Enter);
            TestGame.Step();
            Keyboard.PressedKeys.Remove(Keys.LeftAlt);
            Keyboard.PressedKeys.Remove(Keys.Enter);
            TestGame.Step();
        }

        [Fact]
        public void AltEnterFlipsFullscreen () {
            // Reads the starting mode so the second AltEnter can put it back; later tests then run
            // in the same mode.
            var fullscreen = G.Settings.FullScreen;
            AltEnter();
            Assert.Equal(!fullscreen, G.Settings.FullScreen);
            // The private graphics device manager is read by reflection, which checks that the
            // device mode changed and not only the stored setting.
            Assert.Equal(!fullscreen, ((Microsoft.Xna.Framework.GraphicsDeviceManager)typeof(Game).GetField("_Graphics", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(G)).IsFullScreen);
            AltEnter();
            Assert.Equal(fullscreen, G.Settings.FullScreen);
            Assert.Equal(fullscreen, ((Microsoft.Xna.Framework.GraphicsDeviceManager)typeof(Game).GetField("_Graphics", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(G)).IsFullScreen);
        }
    }

    // The battery indicator reads a battery 20% charged and discharging (a power supply folder of
    // its own, set before the game starts): it shows that status and the game skips frames.
    public class ToolsBatteryTests {
        [Fact]
        public void OnBatteryTheIndicatorShowsTheChargeAndFramesSkip () {
            // Builds a power supply folder of one battery. Its type, capacity and status files
            // each hold one line.
            var supplies = Path.Combine(Path.GetTempPath(), "labyrinth-power-" + Guid.NewGuid().ToString("N"));
            var battery = Path.Combine(supplies, "BAT0");
            Directory.CreateDirectory(battery);
            File.WriteAllText(Path.Combine(battery, "type"), "Battery\n");
            File.WriteAllText(Path.Combine(battery, "capacity"), "20\n");
            File.WriteAllText(Path.Combine(battery, "status"), "Discharging\n");
            PowerStatus.SupplyPath = supplies;

            var game = TestGame.Game;
            // Single fails if the game has no battery indicator or has more than one.
            var status = game.Components.OfType<BatteryIndicator>().Single().Status;
            Assert.True(status.HasBattery);
            Assert.False(status.IsCharging);
            Assert.Equal(20f, status.PercentRemaining);
            Assert.Equal(TimeSpan.FromMilliseconds(33), game.TargetElapsedTime);
            TestGame.Step(3);
        }
    }

    // The batch map render, run as a command line from the program's folder: it writes the level's
    // bounds and its PNG tiles, the size of the back buffer, and quits.
    public class ToolsBatchRenderTests {
        [Fact]
        public void RenderMapWritesTilesAndBounds () {
            var dir = Path.Combine(Path.GetTempPath(), "labyrinth-render-" + Guid.NewGuid().ToString("N"));
            // Relaunches the current process's executable with Labyrinth.exe as its first
            // argument. The working directory is the program folder, so the content is found.
            var info = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                "Labyrinth.exe --output_dir " + dir + " --render_map drowned_queen_arena.level") {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false
            };
            // The child gets its own storage folder under the output directory, kept apart from
            // the shared test game's storage.
            info.EnvironmentVariables["LABYRINTH_STORAGE"] = Path.Combine(dir, "storage");
            using (var p = Process.Start(info)) {
                // Waits at most 60 seconds and kills the child if it has not quit, so a hung
                // render cannot block the test run; the assertion then reports it.
                var quit = p.WaitForExit(60000);
                if (!quit)
                    p.Kill();
                Assert.True(quit, "the render never quit");
                Assert.Equal(0, p.ExitCode);
            }

            // The arena spans (-764,-900) to (1364,160): two tiles across, two down.
            Assert.Equal("{{X:-764 Y:-900} - {X:1364 Y:160}}", File.ReadAllText(Path.Combine(dir, "drowned_queen_arena.bounds")));
            // The file names are sorted so the comparison does not depend on the order the
            // directory lists them in.
            var tiles = Directory.GetFiles(dir, "*.png").Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(new[] {
                "drowned_queen_arena_00,00.png", "drowned_queen_arena_00,01.png",
                "drowned_queen_arena_01,00.png", "drowned_queen_arena_01,01.png"
            }, tiles);
            using (var image = Image.FromFile(Path.Combine(dir, tiles[0])))
                Assert.Equal(new Size(1280, 720), image.Size);
        }
    }
}
