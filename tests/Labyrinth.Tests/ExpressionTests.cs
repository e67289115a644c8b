using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    public class ExpressionTests {
        public class Door {
            public float Open;
            public Vector2 Position { get; set; }
        }

        [Fact]
        public void OperatorsVectorsAndNamesEvaluateAsCompiled () {
            var door = new Door { Open = 0.25f, Position = new Vector2(3, 4) };
            var compiler = new ExpressionCompiler((name) => (name == "Door") ? door : null);

            // Operators collapse in position order, with no precedence.
            var sum = compiler.CompileExpression("1 + 2 * 3");
            Assert.True(sum.IsConstant());
            Assert.Equal(9f, sum.AsFloat());
            Assert.True(compiler.CompileExpression("not (1 = 2) and true").AsBool());
            Assert.True(compiler.CompileExpression("null = null").AsBool());
            Assert.Equal(3f, compiler.CompileExpression("5 clamp {0, 3}").AsFloat());
            Assert.Equal(0.75f, compiler.CompileExpression("7 @ 4").AsFloat());
            Assert.Equal(new Vector3(1, -2, 0.5f), compiler.CompileExpression("{1, -2, 0.5}").As<Vector3>());

            // A field read through a name stays live; the left side of a '.' is read once, at compile time.
            var choice = compiler.CompileExpression("(Door.Open > 0.5) ? 10 : 20");
            var vector = compiler.CompileExpression("{Door.Open * 4, Door.Position.X}");
            Assert.False(choice.IsConstant());
            Assert.Equal(20f, choice.AsFloat());
            door.Open = 0.75f;
            door.Position = new Vector2(8, 9);
            Assert.Equal(10f, choice.AsFloat());
            Assert.Equal(new Vector2(3, 3), vector.As<Vector2>());
            Assert.Equal(new Vector2(8, 9), compiler.CompileExpression("Door.Position").As<Vector2>());
        }

        // Aram's sprite branches "Running" and "not Running" (Stand to Run and back), compiled through his sprite
        // context in the running game, as Right is held and let go.
        [Fact]
        public void SpriteBranchPredicatesEvaluateInTheGame () {
            var game = TestGame.Game;
            TestGame.StartNewGame();
            var aram = game.Aram;
            System.Func<string> group = () => aram.Sprite.Groups.FirstOrDefault(kv => kv.Value == aram.Animator.Group).Key;
            Assert.True(TestGame.StepUntil(() => group() == "stand", 60));
            Keyboard.PressedKeys.Add(Keys.Right);
            Assert.True(TestGame.StepUntil(() => group() == "run", 30));
            // He keeps running at full speed.
            TestGame.Step(60);
            Assert.Equal("run", group());
            Keyboard.PressedKeys.Remove(Keys.Right);
            Assert.True(TestGame.StepUntil(() => group() == "stand", 30));
            Assert.False(aram.Running);
        }
    }
}
