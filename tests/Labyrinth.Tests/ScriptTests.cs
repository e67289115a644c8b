/*
 * Drives the shared running game through TestGame to check level scripts and experience orbs.
 * SwitchTo starts a game if none runs, then schedules a level switch on the game's scheduler and
 * waits until the runtime level has the wanted type. Each test places Aram by setting his position
 * directly and stepping frames. Open messages are read back as the joined text of their first
 * page. Both tests work on the same game, so level and settings carry over between them.
 */
using System;
using System.Linq;
using LabyrinthModel;
using Labyrinth.Scripts;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    // The level scripts of the Resevoir and the Aqueducts (hints, chatter, teleport zones) and the experience orbs.
    public class ScriptTests {
        static Game Game {
            get { return TestGame.Game; }
        }

        /// <summary>
        /// Joins every item's text so that whole strings compare, however they are split into
        /// items.
        /// </summary>
        static string Text (ExtendedString text) {
            return String.Concat(text.Items.Select(i => i.Text));
        }

        /// <summary>
        /// Only messages whose ClosedWhen is still null count as open.
        /// </summary>
        static string[] OpenMessages {
            get { return Game.Components.OfType<Message>().Where(m => m.ClosedWhen == null).Select(m => Text(m.Pages[0])).ToArray(); }
        }

        static void SwitchTo<T> (string filename) where T : RuntimeLevel {
            if (!Game.GameRunning)
                TestGame.StartNewGame();
            // If the level is already of type T, nothing is switched and that level keeps its
            // current state.
            if (!(Game.RuntimeLevel is T)) {
                Game.Scheduler.Start(Game.SwitchLevel(filename, true));
                Assert.True(TestGame.WaitUntil(() => Game.RuntimeLevel is T));
            }
        }

        [Fact]
        public void HintsShowOnlyWhenEnabledAndTeleportsSwitchLevel () {
            var game = Game;
            SwitchTo<Resevoir>("troupe.level");
            var hint1 = Text(game.GetString("Resevoir_Hint_1").Text);

            Assert.True(game.Settings.EnableHints);
            game.Aram.Position = new Vector2(200, 0);
            TestGame.Step(2);
            Assert.Equal(new[] { hint1 }, OpenMessages);
            Assert.False(game.Paused);
            // After this move, the first hint no longer counts as open.
            game.Aram.Position = new Vector2(380, -60);
            TestGame.Step(2);
            Assert.Empty(OpenMessages);

            // Hints are switched off only for this check and turned back on, leaving the setting
            // as it was asserted at the start.
            game.Settings.EnableHints = false;
            game.Aram.Position = new Vector2(550, 0);
            TestGame.Step(2);
            Assert.Empty(OpenMessages);
            game.Settings.EnableHints = true;

            // From x 4250 the Aqueduct must load within 10 frames; 30 more frames pass before Aram
            // is expected at the origin.
            game.Aram.Position = new Vector2(4250, 0);
            Assert.True(TestGame.WaitUntil(() => game.RuntimeLevel is Aqueduct, 10));
            TestGame.Step(30);
            Assert.Equal(new Vector2(0, 0), game.Aram.Position);
            Assert.Empty(OpenMessages);

            // The Aqueducts' own chatter lines, from Kimiya beside Aram.
            TestGame.Press(Keys.Up);
            // Single with this predicate fails unless exactly one Dialogue is still open.
            var dialogue = game.Components.OfType<Dialogue>().Single(d => d.ClosedWhen == null);
            Assert.Equal(Text(game.GetString("Aqueducts_Chatter_1").Text), Text(dialogue.ActivePageText));
            TestGame.Press(Keys.Enter);
            Assert.NotNull(dialogue.ClosedWhen);

            game.Aram.Position = new Vector2(2950, 0);
            Assert.True(TestGame.WaitUntil(() => game.RuntimeLevel is DrownedQueenArena, 10));
        }

        [Fact]
        public void ExperienceOrbRaisesExperienceAndTheBar () {
            var game = Game;
            SwitchTo<Resevoir>("troupe.level");
            var orb = game.RuntimeLevel.Entities.OfType<ExperienceOrb>().Single();
            var state = game.PlayerState;
            int total = state.TotalExperience, unspent = state.UnspentExperience;
            var display = game.Aram.ExperienceDisplay;
            Assert.Equal(unspent, display.Value);

            // Aram is placed 40 below the orb's position, and two frames are enough to collect it.
            game.Aram.Position = orb.Position + new Vector2(0, 40);
            TestGame.Step(2);
            Assert.Equal(total + orb.Value, state.TotalExperience);
            Assert.Equal(unspent + orb.Value, state.UnspentExperience);
            // The HUD bar eases from the old value to the new one over a second.
            Assert.InRange(display.Value, unspent, unspent + orb.Value - 1);
            Assert.True(TestGame.StepUntil(() => display.Value == state.UnspentExperience, 90));

            // Picked up once only.
            game.Aram.Position = orb.Position + new Vector2(200, 40);
            TestGame.Step(2);
            game.Aram.Position = orb.Position + new Vector2(0, 40);
            TestGame.Step(2);
            Assert.Equal(unspent + orb.Value, state.UnspentExperience);
        }
    }
}
