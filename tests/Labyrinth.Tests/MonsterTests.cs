using System.Linq;
using Labyrinth.Monsters;
using Microsoft.Xna.Framework;
using Xunit;

namespace Labyrinth.Tests {
    // The Resevoir's monsters with Aram near them (entities away from the camera sleep): the Stalker patrols between
    // its two nodes (its bite is in PlayerTests); the Fish swims in its pool and turns at the pool's walls.
    public class MonsterTests {
        [Fact]
        public void StalkerPatrolsBetweenItsNodes () {
            var game = TestGame.Game;
            if (!(game.RuntimeLevel is Scripts.Resevoir))
                TestGame.StartNewGame();
            var stalker = (Stalker)game.RuntimeLevel["Stalker1"];
            game.Aram.Position = new Vector2(1150, 0);

            float min = stalker.Position.X, max = min;
            for (int i = 0; i < 600; i++) {
                TestGame.Step();
                min = System.Math.Min(min, stalker.Position.X);
                max = System.Math.Max(max, stalker.Position.X);
            }
            // Its patrol nodes are at 1300 and 1600; it turns on passing each.
            Assert.InRange(min, 1290, 1310);
            Assert.InRange(max, 1590, 1610);
        }

        [Fact]
        public void FishSwimsAndTurnsAtWalls () {
            var game = TestGame.Game;
            if (!(game.RuntimeLevel is Scripts.Resevoir))
                TestGame.StartNewGame();
            var fish = (Fish)game.RuntimeLevel["Fish1"];
            game.Aram.Position = new Vector2(2700, 0);

            int turns = 0, facing = fish.Facing;
            float min = fish.Position.X, max = min;
            for (int i = 0; i < 600; i++) {
                TestGame.Step();
                if (fish.Facing != facing)
                    turns++;
                facing = fish.Facing;
                min = System.Math.Min(min, fish.Position.X);
                max = System.Math.Max(max, fish.Position.X);
                // It swims in the pool (2800 to 3100 wide, water 0 to 100 deep), weightless.
                Assert.InRange(fish.Position.X, 2800, 3100);
                Assert.InRange(fish.Position.Y, 0, 100);
            }
            Assert.True(turns >= 2);
            Assert.True(max - min > 200);
        }

        [Fact]
        public void FishBitesAramWithItsSiblingNear () {
            var game = TestGame.Game;
            if (!(game.RuntimeLevel is Scripts.Resevoir))
                TestGame.StartNewGame();
            // Pool1 holds two fish; a fish bites only with a living sibling near it.
            var fish = new[] { (Fish)game.RuntimeLevel["Fish1"], (Fish)game.RuntimeLevel["Fish2"] };
            game.Aram.Position = new Vector2(2950, 100);
            game.Aram.HealthPool.Health = (float)Aram.HealthMax;
            Assert.True(TestGame.StepUntil(() => fish.Any(f => game.Aram.ChainLock == f.AttackChain), 900));
        }
    }
}
