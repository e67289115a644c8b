using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Labyrinth.Framework;
using Labyrinth.Scripts;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    // Audio through AudioManager: the stand-in plays no sound, but each cue the game fetches from its banks and starts
    // is a sound of the manager's; the level music plays unpositioned, event-bound cues play at their source.
    public class AudioTests {
        static AudioManager.SoundInfo[] Sounds () {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var audio = TestGame.Game.Audio;
            return new[] { "_PendingSounds", "_ActiveSounds" }
                .SelectMany(name => ((IDictionary)typeof(AudioManager).GetField(name, flags).GetValue(audio)).Values.Cast<AudioManager.SoundInfo>())
                .ToArray();
        }

        // The sounds started while the action ran and the frames after it.
        static AudioManager.SoundInfo[] Started (Action action, int frames = 2) {
            var before = Sounds().Select(s => s.ID).DefaultIfEmpty(-1).Max();
            action();
            TestGame.Step(frames);
            var started = Sounds().Where(s => s.ID > before).ToArray();
            Assert.All(started, s => Assert.True(s.IsPlaying && s.Cue.IsPlaying));
            return started;
        }

        [Fact]
        public void LevelMusicAndEventCuesStart () {
            var game = TestGame.Game;
            TestGame.StartNewGame();

            // The level's music: switching level starts one cue with neither emitter nor position.
            var started = Started(() => {
                game.Scheduler.Start(game.SwitchLevel("aqueduct.level", true));
                Assert.True(TestGame.WaitUntil(() => game.RuntimeLevel is Aqueduct));
            });
            Assert.Single(started, s => (s.Emitter == null) && (s.Position == null));

            // Aram's footsteps (his run animation's Footstep trigger) play where his feet are as he runs; the checkpoint
            // plays at the checkpoint node and Kimiya's teleport there at Kimiya.
            TestGame.Step(10);
            var x = game.Aram.Position.X;
            started = Started(() => Keyboard.PressedKeys.Add(Keys.Right), 60);
            Keyboard.PressedKeys.Remove(Keys.Right);
            var steps = started.Where(s => s.Position.HasValue).Select(s => s.Position.Value).ToArray();
            Assert.True(steps.Length >= 2);
            Assert.All(steps, p => Assert.True((p.Y == 0) && (p.X > x) && (p.X <= game.Aram.Position.X)));
            started = Started(() => game.Aram.Position = new Vector2(800, 0));
            Assert.Contains(started, s => s.Position == ((LevelNode)game.RuntimeLevel["SecondCheckpointNode"]).Anchor);
            Assert.Contains(started, s => s.Emitter == game.Kimiya);
        }
    }
}
