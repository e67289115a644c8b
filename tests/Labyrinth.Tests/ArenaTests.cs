using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using LabyrinthModel;
using Labyrinth.Monsters;
using Labyrinth.Render;
using Labyrinth.Scripts;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    // The Drowned Queen arena, chosen as the third chapter and played through in order: the area intro, the boss
    // intro and the fight intro dialogues; the fight with its tidal wave, sluices and boss health bar; the victory
    // message and the return to the title.
    public class ArenaTests {
        static Game Game {
            get { return TestGame.Game; }
        }

        static string Text (ExtendedString text) {
            return String.Concat(text.Items.Select(i => i.Text));
        }

        static Dialogue OpenDialogue {
            get { return Game.Components.OfType<Dialogue>().SingleOrDefault(d => d.ClosedWhen == null); }
        }

        // Reads the dialogue opened by the zone Aram stands in, page by page, accepting each.
        static void ReadDialogue (string stringName) {
            Assert.True(TestGame.StepUntil(() => OpenDialogue != null, 30), "no dialogue " + stringName);
            var dialogue = OpenDialogue;
            var pages = Game.GetString(stringName).Pages;
            Assert.Equal(pages.Select(Text), dialogue.Pages.Select(Text));
            for (int i = 0; i < pages.Length; i++) {
                Assert.Equal(i, dialogue.ActivePage);
                TestGame.Press(Keys.Enter);
            }
            Assert.NotNull(dialogue.ClosedWhen);
            TestGame.Step();
        }

        // The boss health bar as the arena draws it on the HUD: the width of its fill relative to the full bar.
        static float? DrawnHealthBar (RuntimeLevel level) {
            Game.PendingFrame = Game.RenderManager.CreateFrame();
            level.Draw(DrawFlags.HUD);
            var batches = (IList)typeof(Frame).GetField("_Batches", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game.PendingFrame);
            Game.PendingFrame = null;
            var fill = Game.HUDImages["boss_health_fill"];
            foreach (var calls in batches.OfType<BitmapBatch>().Select(b => (IList)typeof(BitmapBatch).GetField("_Calls", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b)))
                foreach (BitmapDrawCall call in calls)
                    if ((call.Texture == fill.Texture) && (call.TextureRegion.TopLeft == fill.TextureRegion.TopLeft))
                        return call.TextureRegion.Size.X / fill.TextureRegion.Size.X;
            return null;
        }

        [Fact]
        public void ArenaIntroFightAndVictory () {
            var game = Game;
            TestGame.Press(Keys.Enter);
            Assert.True(TestGame.WaitUntil(() => game.Components.OfType<ChapterSelector>().Any()));
            TestGame.Press(Keys.Right);
            TestGame.Press(Keys.Right);
            TestGame.Press(Keys.Enter);
            Assert.True(TestGame.WaitUntil(() => game.RuntimeLevel is DrownedQueenArena));
            var arena = (DrownedQueenArena)game.RuntimeLevel;
            var queen = arena.DrownedQueen;

            // Aram spawns in the introduction zone: the exit is blocked while Kimiya speaks.
            TestGame.Step();
            Assert.True(((IRuntimeGeometry)arena["ExitBlock"]).Solid);
            ReadDialogue("DrownedQueen_AreaIntro");
            Assert.False(((IRuntimeGeometry)arena["ExitBlock"]).Solid);
            Assert.False(((IRuntimeGeometry)arena["InitialBarrier"]).Solid);

            game.Aram.Position = new Vector2(410, 0);
            ReadDialogue("DrownedQueen_BossIntro");
            Assert.False(queen.Vulnerable);
            Assert.Null(DrawnHealthBar(arena));

            game.Aram.Position = new Vector2(-200, 0);
            ReadDialogue("DrownedQueen_FightIntro");
            Assert.True(arena.FightStarted);
            TestGame.Step();
            Assert.True(queen.Vulnerable);

            // The queen's special abilities come every SpecialAbilityDelay seconds, alternating tidal wave and sluices.
            DrownedQueen.SpecialAbilityDelay.Value = 1;
            DrownedQueenArena.SluiceOpenProbability.Value = 1;
            var water = (RuntimeFluid)arena["BelowWater"];
            Assert.True(TestGame.StepUntil(() => water.Depth > 100, 600), "no tidal wave");
            Assert.True(TestGame.StepUntil(() => water.Depth == 0, 900), "the tidal wave never ebbed");

            Func<RuntimeFallingFluid[]> sluiceWater = () => arena.Geometry.OfType<RuntimeFallingFluid>().ToArray();
            Assert.True(TestGame.StepUntil(() => sluiceWater().Length == 2, 900), "no sluice water");
            Assert.True(TestGame.StepUntil(() => !game.Aram.Dead, 600));
            game.Aram.Position = new Vector2(sluiceWater()[0].Bounds.Center.X, 0);
            var health = game.Aram.Health;
            TestGame.Step(2);
            Assert.True(game.Aram.Health <= health - (float)DrownedQueenArena.SluiceAttackTickDamage);

            // The bar, grown in over the first seconds of the fight, shows the boss's share of health.
            queen.HealthPool.Injure(game.Aram, queen.Health - queen.HealthPool.HealthMax * 0.25f);
            Assert.Equal(0.25f, DrawnHealthBar(arena).Value, 3);

            // Worn down to her last point of health (an injury holds off her regeneration), she falls to Aram's punch;
            // the victory message shows and the game returns to the title.
            Assert.True(TestGame.StepUntil(() => !game.Aram.Dead && (sluiceWater().Length == 0), 1200), "the sluices never closed");
            queen.HealthPool.Injure(game.Aram, queen.Health - 1);
            game.Aram.Position = queen.Position + new Vector2(60, 0);
            game.Aram.Facing = -1;
            TestGame.Step(2);
            TestGame.Press(Keys.Z);
            Assert.True(TestGame.StepUntil(() => queen.Dead, 60));
            Assert.True(TestGame.WaitUntil(() => game.Components.OfType<Message>().Any(m => Text(m.Pages[0]) == "Thanks for playing!"), 30));
            Assert.True(TestGame.WaitUntil(() => (TestGame.TopMenu != null) && (TestGame.TopMenu.Description == "TitleScreen"), 30));
            Assert.False(game.GameRunning);
        }
    }
}
