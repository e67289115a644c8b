using System.Linq;
using System.Reflection;
using Labyrinth.Scripts;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    // New Game: the chapter select scrolls with Left/Right between its three chapters, Accept loads the chosen
    // chapter's level behind a fade, and Aram and Kimiya stand on its floor at the spawn point.
    public class FlowTests {
        [Fact]
        public void ChapterSelectLoadsTheChosenChapter () {
            var game = TestGame.Game;
            TestGame.Press(Keys.Enter);
            Assert.True(TestGame.WaitUntil(() => game.Components.OfType<ChapterSelector>().Any()));
            var selector = game.Components.OfType<ChapterSelector>().Single();
            Assert.Equal(
                new[] { "troupe.level", "aqueduct.level", "drowned_queen_arena.level" },
                selector.Chapters.Select(c => c.LevelFilename).ToArray()
            );
            TestGame.Press(Keys.Left);
            Assert.Equal(0, selector.SelectedChapter);
            TestGame.Press(Keys.Right);
            TestGame.Press(Keys.Right);
            TestGame.Press(Keys.Right);
            Assert.Equal(2, selector.SelectedChapter);
            TestGame.Press(Keys.Left);
            Assert.Equal(1, selector.SelectedChapter);

            TestGame.Press(Keys.Enter);
            Assert.True(TestGame.WaitUntil(() => game.RuntimeLevel != null));
            Assert.IsType<Aqueduct>(game.RuntimeLevel);
            Assert.True(game.GameRunning);
            Assert.DoesNotContain(game.Components.OfType<ChapterSelector>(), s => s.ClosedWhen == null);
            // The level was applied once the fade to black ended; now the screen fades back in.
            var fade = (ScreenFader)typeof(Game).GetField("_ActiveFade", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
            Assert.Equal(Color.Black, fade.StartColor);
            Assert.Equal(Color.TransparentBlack, fade.EndColor);

            TestGame.Step(30);
            var floor = game.RuntimeLevel["Floor"];
            Assert.Same(game.RuntimeLevel.Players.Aram, game.Aram);
            Assert.Equal(new Vector2(0, 0), game.Aram.Position);
            Assert.Equal(new Vector2(0, 0), game.Kimiya.Position);
            Assert.Same(floor, game.Aram.StandingOn);
            Assert.Same(floor, game.Kimiya.StandingOn);
        }
    }
}
