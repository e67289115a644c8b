using System;
using System.Linq;
using Xunit;

namespace Labyrinth.Tests {
    public class GameTests {
        [Fact]
        public void StartShowsTheTitleMenu () {
            var menu = TestGame.TopMenu;
            Assert.Equal(
                new[] { "New Game", "Load Game", "Help", "Options", "Achievements", "Credits", "Quit" },
                menu.Items.OfType<TextMenuItem>().Select(i => i.Text).ToArray()
            );
        }
    }
}
