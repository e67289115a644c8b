using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Labyrinth.Tests {
    // The one game the tests drive, started as Program starts it and stepped frame by frame through its own Update
    // (a process can build only one Game: its constants register once). Its storage device is a temporary folder.
    public static class TestGame {
        public static readonly string Storage = Path.Combine(Path.GetTempPath(), "labyrinth-storage-" + Guid.NewGuid().ToString("N"));
        public static readonly Game Game;

        static TestGame () {
            Environment.SetEnvironmentVariable("LABYRINTH_STORAGE", Storage);
            // The game finds its content folder beside the program, as when started from its output folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Game = new Game();
            Assert.True(WaitUntil(() => Game.Editor != null), "the content never loaded");
            // Without vertical sync the game runs a fixed time step: each frame advances the same game time, and the
            // device presents at once.
            Game.Settings.VerticalSync = false;
            Game.SetVerticalSync(false);
            // The title menu waits for a controller: Enter makes the keyboard the player's.
            Press(Keys.Enter);
            Assert.True(WaitUntil(() => TopMenu != null), "the title menu never showed");
        }

        public static Menu TopMenu {
            get { return Game.Components.OfType<Menu>().LastOrDefault(); }
        }

        public static void Step (int frames = 1) {
            for (int i = 0; i < frames; i++)
                Game.Tick();
        }

        public static bool StepUntil (Func<bool> condition, int maxFrames = 600) {
            for (int i = 0; i < maxFrames; i++) {
                if (condition())
                    return true;
                Game.Tick();
            }
            return condition();
        }

        // Steps frames until the condition holds, giving worker threads (content loads) time to finish.
        public static bool WaitUntil (Func<bool> condition, int seconds = 60) {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) {
                if (DateTime.UtcNow > end)
                    return false;
                Game.Tick();
                System.Threading.Thread.Sleep(5);
            }
            return true;
        }

        // New Game from the title menu, the first chapter from the chapter select: steps until its level runs.
        public static void StartNewGame () {
            Press(Keys.Enter);
            Assert.True(WaitUntil(() => Game.Components.OfType<ChapterSelector>().Any()), "no chapter select");
            Press(Keys.Enter);
            Assert.True(WaitUntil(() => Game.GameRunning && !Game.Components.OfType<Menu>().Any()), "no level");
        }

        // Holds the key down for one frame, then lets it go.
        public static void Press (Keys key) {
            Keyboard.PressedKeys.Add(key);
            Step();
            Keyboard.PressedKeys.Remove(key);
            Step();
        }
    }
}
