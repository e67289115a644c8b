/*
 * These tests show messages, run fades and load content over a level that is started once for the
 * whole class. Message, fade and loader calls each return something the tests poll, such as
 * Completed or GetColor, while frames are stepped. Shown uses SingleOrDefault, which fails if more
 * than one Message is on screen at a time.
 */
using System;
using System.Linq;
using LabyrinthModel;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    // Messages over a running level, and the content loader.
    public class UiTests {
        static UiTests () {
            TestGame.StartNewGame();
        }

        static Message Shown {
            get { return TestGame.Game.Components.OfType<Message>().SingleOrDefault(); }
        }

        [Fact]
        public void AcceptPagesAMessageAndClosesItOnTheLastPage () {
            var closed = TestGame.Game.ShowMessage(new[] { new ExtendedString("one"), new ExtendedString("two") }, MessageStyle.Default);
            TestGame.Step();
            Assert.Equal(0, Shown.ActivePage);
            TestGame.Press(Keys.Enter);
            Assert.Equal(1, Shown.ActivePage);
            TestGame.Press(Keys.Enter);
            Assert.True(TestGame.WaitUntil(() => closed.Completed, 5));
            Assert.Null(Shown);
        }

        [Fact]
        public void AFadeOfNoLengthEndsAtOnce () {
            // With a length of zero, the fade's color is already the target at once, before any
            // frame is stepped. The second fade goes back to transparent, so later tests do not
            // run under a black screen.
            Assert.Equal(Color.Black, TestGame.Game.FadeScreen(Color.TransparentBlack, Color.Black, 0).GetColor());
            TestGame.Game.FadeScreen(Color.Black, Color.TransparentBlack, 0);
            TestGame.Step();
        }

        [Fact]
        public void AnAutoCloseMessageClosesByItself () {
            // DisplayTime is static. It is shortened so the message closes well within the 5
            // second wait, and Reset in finally restores it for later tests even when an assertion
            // fails.
            Message.DisplayTime.Value = 0.2f;
            try {
                var closed = TestGame.Game.ShowMessage("soon gone", MessageStyle.AutoClose | MessageStyle.Passive);
                TestGame.Step();
                Assert.NotNull(Shown);
                Assert.True(TestGame.WaitUntil(() => closed.Completed, 5));
                Assert.Null(Shown);
            } finally {
                Message.DisplayTime.Reset();
            }
        }

        [Fact]
        public void TheContentLoaderReadsAStringTableAndATexture () {
            // Both loads return handles that finish on later frames, which is why WaitUntil steps
            // frames until both report Completed before Result is read.
            var strings = TestGame.Game.ContentLoader.LoadContent<StringTable>("strings");
            var logo = TestGame.Game.ContentLoader.LoadContent<Texture2D>("logo");
            Assert.True(TestGame.WaitUntil(() => strings.Completed && logo.Completed, 10));
            Assert.NotNull(strings.Result["Credits"]);
            Assert.True(logo.Result.Width > 0);
        }
    }
}
