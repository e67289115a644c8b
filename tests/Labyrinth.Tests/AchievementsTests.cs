using System;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    // With no statistics service (the test's config names none, so the code's own address, which can't be reached,
    // stays), the title menu's Achievements item ends in the failure message.
    public class AchievementsTests {
        [Fact]
        public void WithoutAPlayerIdAchievementsShowsTheFailureMessage () {
            var menu = TestGame.TopMenu;
            while (((TextMenuItem)menu.Items[menu.SelectedIndex]).Text != "Achievements")
                TestGame.Press(Keys.Down);
            TestGame.Press(Keys.Enter);
            Assert.False(TestGame.Game.EventReporter.PlayerId.HasValue);
            Assert.True(TestGame.WaitUntil(() => TestGame.Game.Components.OfType<Message>().Any(
                m => String.Concat(m.Pages[0].Items.Select(i => i.Text)).StartsWith("Could not load achievements")
            ), 30));
        }
    }
}
