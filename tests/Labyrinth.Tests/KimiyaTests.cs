using System;
using System.Linq;
using LabyrinthModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    // Kimiya in the Resevoir: she follows Aram, a reunion region makes her checkpoint there, and Up beside her opens
    // the dialogue box with the next chatter line, which Accept closes.
    public class KimiyaTests {
        static string Text (ExtendedString text) {
            return String.Concat(text.Items.Select(i => i.Text));
        }

        [Fact]
        public void KimiyaFollowsCheckpointsAndTalks () {
            var game = TestGame.Game;
            TestGame.StartNewGame();
            var kimiya = game.Kimiya;

            game.Aram.Position = new Vector2(250, 0);
            TestGame.Step(60);
            // She walks up to FollowDistance behind him (less one step of hysteresis) and stops there.
            float distance = (float)Kimiya.FollowDistance, step = (float)Kimiya.FollowVelocity;
            Assert.InRange(250 - kimiya.Position.X, distance - 2 * step, distance);

            var checkpoints = 0;
            game.RuntimeLevel.EventBus.Subscribe(game.Aram, "Checkpoint", (e) => checkpoints++);
            game.Aram.Position = new Vector2(1130, 0);
            Assert.True(TestGame.StepUntil(() => kimiya.TeleportingSince == null && kimiya.Position.X > 1000, 120));
            Assert.Equal("CheckpointNode", kimiya.CurrentReunionNode.Name);
            Assert.Equal(new Vector2(1130, 0), kimiya.Position);
            Assert.Equal(1, checkpoints);

            // A reunion region naming something that is no node (the orb Orb1) stays asleep: it has no node to sparkle at.
            var region = new RuntimeRegion(game.RuntimeLevel, new LevelReunionRegion { Name = "OrbReunion", ReunionNodeName = "Orb1", Bounds = new Squared.Game.Bounds(new Vector2(1500, -200), new Vector2(1600, 0)) });
            game.RuntimeLevel.Regions.Add(region);
            region.Initialize();
            TestGame.Step(12);
            Assert.False(region.AllowWake);
            game.RuntimeLevel.Regions.Remove(region);

            foreach (var line in new[] { "Aqueducts_Chatter_1", "Aqueducts_Chatter_2" }) {
                TestGame.Press(Keys.Up);
                var dialogue = game.Components.OfType<Dialogue>().Single(d => d.ClosedWhen == null);
                Assert.Equal(Text(game.GetString(line).Text), Text(dialogue.ActivePageText));
                Assert.True(game.Paused);
                TestGame.Press(Keys.Enter);
                Assert.NotNull(dialogue.ClosedWhen);
                Assert.False(game.Paused);
                Assert.True(TestGame.WaitUntil(() => !game.Components.Contains(dialogue), 5));
            }
        }
    }
}
