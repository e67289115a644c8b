using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    // Aram in the first level (The Resevoir), moved by keys through the running game.
    public class PlayerTests {
        static Aram Aram {
            get { return TestGame.Game.Aram; }
        }

        // Aram standing still and unhurt on the level's floor (its top is y = 0) at x, facing right.
        static void PlaceOnFloor (float x) {
            if (!TestGame.Game.GameRunning)
                TestGame.StartNewGame();
            Keyboard.PressedKeys.Clear();
            Assert.True(TestGame.StepUntil(() => !Aram.Dead && !Aram.Teleporting && !Aram.TeleportRecovering && !Aram.Mantling));
            Aram.Position = new Vector2(x, 0);
            Aram.Velocity = Vector2.Zero;
            Aram.Facing = 1;
            Aram.HealthPool.Health = (float)Aram.HealthMax;
            Assert.True(TestGame.StepUntil(() => !Aram.Jumping && !Aram.Crouching && !Aram.Backdashing && (Aram.Velocity.X == 0) && (Group == "stand"), 120));
        }

        static string Group {
            get { return (Aram.Animator.Group == null) ? null : ((LabyrinthModel.SpriteGroup)Aram.Animator.Group).Name; }
        }

        // Aram's bounds as the level's spatial index holds them.
        static Squared.Game.Bounds? IndexedBounds () {
            using (var items = TestGame.Game.RuntimeLevel.Entities.GetItemsFromBounds(Aram.Bounds)) {
                Squared.Game.SpatialCollection<RuntimeEntity>.ItemInfo item = null;
                while (items.GetNext(ref item))
                    if (item.Item == Aram)
                        return item.Bounds;
            }
            return null;
        }

        static void Hold (Keys key, int frames) {
            Keyboard.PressedKeys.Add(key);
            TestGame.Step(frames);
            Keyboard.PressedKeys.Remove(key);
        }

        [Fact]
        public void RunJumpAndLand () {
            PlaceOnFloor(0);
            Hold(Keys.Right, 30);
            Assert.Equal((float)Aram.RunSpeed, Aram.Velocity.X);
            Assert.True(Aram.Position.X > 150);

            // The Stand to Jump animation's JumpLaunch trigger lifts him off the floor.
            TestGame.Press(Keys.Space);
            Assert.True(Aram.Jumping);
            Assert.True(TestGame.StepUntil(() => Aram.JumpApex, 60));
            Assert.True(Aram.Position.Y < -120);
            Assert.True(TestGame.StepUntil(() => !Aram.Jumping, 60));
            Assert.Equal(0, Aram.Position.Y);
            Assert.Equal((float)Aram.HealthMax, Aram.Health);
        }

        [Fact]
        public void WallJumpShovesAwayFromTheWall () {
            PlaceOnFloor(-250);
            // Against the level's left wall (its face is x = -300).
            Hold(Keys.Left, 20);
            Assert.Equal(-300 + (float)Aram.ObstructionWidth / 2, Aram.Position.X);
            // 0.01 inside the face, where slow steps in the running game can leave him: float rounding puts that overlap
            // just past Epsilon. He still jumps straight up.
            Aram.Position -= new Vector2(0.01f, 0);
            Keyboard.PressedKeys.Add(Keys.Left);
            TestGame.Press(Keys.Space);
            Assert.True(TestGame.StepUntil(() => Aram.JumpApex, 60));
            Assert.True(Aram.Position.Y < -120);
            TestGame.Press(Keys.Space);
            Assert.True(Aram.WallJumping);
            Assert.True(Aram.Velocity.X > 10);
            Assert.True(Aram.Velocity.Y < -9);
            var height = Aram.Position.Y;
            TestGame.Step(10);
            Assert.True(Aram.Position.X > -250);
            Assert.True(Aram.Position.Y < height - 50);
        }

        [Fact]
        public void LedgeClingThenMantle () {
            PlaceOnFloor(100);
            // Falling towards the cling plate GripPlate1 (x 960-992, top y = -500) with Right held.
            Aram.Position = new Vector2(920, -440);
            Aram.Velocity = new Vector2(4, 0);
            Keyboard.PressedKeys.Add(Keys.Right);
            Assert.True(TestGame.StepUntil(() => Aram.LedgeClinging, 30));
            TestGame.Step(10);
            Assert.True(Aram.LedgeClinging);
            Assert.Equal(new Vector2(960 - (float)Aram.ObstructionWidth / 2, -500 + (float)Aram.LedgeClingAlignment), Aram.Position);

            // Up mantles him onto the top.
            Keyboard.PressedKeys.Clear();
            TestGame.Press(Keys.Up);
            Assert.True(Aram.Mantling);
            Assert.False(Aram.LedgeClinging);
            Assert.Equal(-500, Aram.Position.Y);
            Assert.True(TestGame.StepUntil(() => !Aram.Mantling, 60));
            Assert.Equal(-500, Aram.Position.Y);
        }

        [Fact]
        public void MantleOntoAStepFromTheFloor () {
            PlaceOnFloor(260);
            // Walk up against Step1 (x 300-420, top y = -60), then Up.
            Hold(Keys.Right, 10);
            Assert.Equal(300 - (float)Aram.ObstructionWidth / 2, Aram.Position.X);
            Keyboard.PressedKeys.Add(Keys.Right);
            TestGame.Press(Keys.Up);
            Keyboard.PressedKeys.Clear();
            Assert.True(Aram.Mantling);
            Assert.True(TestGame.StepUntil(() => !Aram.Mantling, 60));
            Assert.Equal(-60, Aram.Position.Y);
            Assert.True(Aram.Position.X > 300);
        }

        [Fact]
        public void CrouchSlideAndBackdash () {
            // The backdash goes against the facing, which it keeps.
            PlaceOnFloor(200);
            TestGame.Press(Keys.Q);
            Assert.True(Aram.Backdashing);
            Assert.True(TestGame.StepUntil(() => !Aram.Backdashing, 120));
            Assert.True(Aram.Position.X < 100);
            Assert.Equal(1, Aram.Facing);

            PlaceOnFloor(3150);
            Keyboard.PressedKeys.Add(Keys.Down);
            TestGame.Step();
            Assert.True(Aram.Crouching);
            // The box follows the crouch animation's Top of Head marker once it plays, and the level knows it.
            Assert.True(TestGame.StepUntil(() => Aram.Bounds.Size.Y == 90, 30));
            Assert.Equal(Aram.Bounds, IndexedBounds());
            Keyboard.PressedKeys.Add(Keys.Right);
            TestGame.Step(5);
            Assert.Equal(3150, Aram.Position.X);
            Keyboard.PressedKeys.Clear();
            TestGame.Step();
            Assert.False(Aram.Crouching);
            Assert.True(TestGame.StepUntil(() => Aram.Bounds.Size.Y == 142, 30));

            // The slide passes under LowCeiling (x 3250-3350, bottom y = -100), where standing doesn't fit.
            TestGame.Press(Keys.E);
            Assert.True(Aram.Sliding);
            Assert.True(Aram.Bounds.Size.Y <= 100);
            Assert.True(TestGame.StepUntil(() => !Aram.Sliding, 120));
            Assert.True(Aram.Position.X > 3350 + (float)Aram.ObstructionWidth / 2);
            Assert.True(TestGame.StepUntil(() => !Aram.Crouching, 60));
        }

        // A point moved through two surfaces stops at the nearer and takes its normal: from beside Step1 (x 300-420,
        // y -60 to 0) down into the floor (top y = 0), it meets Step1's side first.
        [Fact]
        public void AMovedPointStopsAtTheNearerSurface () {
            PlaceOnFloor(100);
            Vector2 result = Vector2.Zero, normal;
            Assert.True(TestGame.Game.ResolveMotion(new Vector2(250, -30), new Vector2(450, 30), ref result, Aram, out normal));
            Assert.Equal(300, result.X, 3);
            Assert.Equal(new Vector2(-1, 0), normal);
        }

        [Fact]
        public void LongFallInjures () {
            PlaceOnFloor(100);
            Aram.Position = new Vector2(100, -700);
            Assert.True(TestGame.StepUntil(() => Aram.Jumping, 5));
            Assert.True(TestGame.StepUntil(() => !Aram.Jumping, 200));
            Assert.Equal(0, Aram.Position.Y);
            // 700 units is past FallInjuryThreshold (500) and short of FallDeathThreshold (750).
            Assert.InRange(Aram.Health, 1, 50);
            Assert.False(Aram.Dead);

            // A short drop does nothing.
            PlaceOnFloor(100);
            Aram.Position = new Vector2(100, -300);
            Assert.True(TestGame.StepUntil(() => Aram.Jumping, 5));
            Assert.True(TestGame.StepUntil(() => !Aram.Jumping, 200));
            Assert.Equal((float)Aram.HealthMax, Aram.Health);
        }

        static Monsters.Stalker Stalker {
            get { return TestGame.Game.RuntimeLevel.Entities.OfType<Monsters.Stalker>().First(); }
        }

        // The Stalker standing at x, unhurt, facing Aram at aramX; it bites only when ready is set.
        static Monsters.Stalker PlaceStalker (float x, float aramX, bool ready) {
            var stalker = Stalker;
            stalker.Position = new Vector2(x, 0);
            stalker.HealthPool.Health = (float)Monsters.Stalker.HealthMax;
            stalker.LastAttack = ready ? -99990000000L : stalker.LocalTime.Ticks;
            stalker.LockFacingUntil = stalker.LocalTime.Ticks + TimeSpan.FromSeconds(10).Ticks;
            stalker.Facing = Math.Sign(aramX - x);
            return stalker;
        }

        [Fact]
        public void PunchThenSlashChainsAComboOnTheStalker () {
            PlaceOnFloor(1300);
            var stalker = PlaceStalker(1360, 1300, false);
            TestGame.Step();

            // The punch locks the Stalker in Aram's attack chain: its damage is held, its time slowed.
            TestGame.Press(Keys.Z);
            Assert.Equal(Aram.Attack.Punch, Aram.ActiveAttack);
            Assert.Same(Aram.AttackChain, stalker.ChainLock);
            Assert.Equal(0.5f, stalker.LocalTime.TimeScale);
            var held = stalker.ChainInjuryAccumulator;
            Assert.InRange(held, (float)Aram.PunchAttackDamageMin, (float)Aram.PunchAttackDamageMax);
            Assert.Equal((float)Monsters.Stalker.HealthMax, stalker.Health);
            // The hit's particles spread out from the impact.
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var hitParticles = typeof(Game).GetField("HitParticles", flags).GetValue(TestGame.Game);
            var hits = (IEnumerable<Particle>)typeof(ParticleSystem).GetField("_Particles", flags).GetValue(hitParticles);
            Assert.True(hits.Select(p => p.Position).Distinct().Count() > 1);

            // A slash inside the combo window chains as the combo variant, at reduced damage.
            TestGame.Step(5);
            TestGame.Press(Keys.C);
            Assert.Equal(Aram.Attack.SlashCombo, Aram.ActiveAttack);
            Assert.Equal(2, Aram.ComboCounter);
            TestGame.Step(2);
            var comboDamage = stalker.ChainInjuryAccumulator - held;
            var factor = (float)Aram.ComboAttackDamageMultiplier + (float)Aram.ComboAttackDamageBonus;
            Assert.InRange(comboDamage, (float)Aram.SlashAttackDamageMin * factor, (float)Aram.SlashAttackDamageMax * factor);
            held = stalker.ChainInjuryAccumulator;

            // When the chain runs out, the held damage lands at once.
            Assert.True(TestGame.StepUntil(() => stalker.ChainLock == null, 120));
            Assert.Equal((float)Monsters.Stalker.HealthMax - held, stalker.Health, 3);
            Assert.Equal(1f, stalker.LocalTime.TimeScale);
        }

        [Fact]
        public void StalkerBiteLocksAramThenHurtsAndFlinches () {
            PlaceOnFloor(1300);
            var stalker = PlaceStalker(1350, 1300, true);
            Assert.True(TestGame.StepUntil(() => Aram.ChainLock != null, 30));
            Assert.Same(stalker.AttackChain, Aram.ChainLock);
            Assert.Equal(0.5f, Aram.LocalTime.TimeScale);
            var held = Aram.ChainInjuryAccumulator;
            Assert.InRange(held, (float)Monsters.Stalker.AttackDamageMin, (float)Monsters.Stalker.AttackDamageMax);
            Assert.Equal((float)Aram.HealthMax, Aram.Health);

            Assert.True(TestGame.StepUntil(() => Aram.ChainLock == null, 120));
            Assert.Equal((float)Aram.HealthMax - held, Aram.Health, 3);
            Assert.Equal(1f, Aram.LocalTime.TimeScale);
            // More than FlinchThreshold at once: he flinches away from the Stalker.
            Assert.True(Aram.Flinching);
            TestGame.Step(5);
            Assert.True(Aram.Position.X < 1290);
        }

        [Fact]
        public void DeathRevivesAramBesideKimiya () {
            // A fall past FallDeathThreshold kills him.
            PlaceOnFloor(100);
            Aram.Position = new Vector2(100, -900);
            Assert.True(TestGame.StepUntil(() => Aram.Dead, 200));
            Assert.Equal(0, Aram.Health);
            Assert.True(Aram.Teleporting);

            Assert.True(TestGame.StepUntil(() => !Aram.Dead, 300));
            var kimiya = TestGame.Game.Kimiya;
            Assert.Equal(kimiya.Position, Aram.Position);
            Assert.Equal((float)Aram.HealthMax * 0.5f, Aram.Health);
            // Freshly revived, nothing hurts him for a while.
            Assert.False(Aram.Injure(kimiya, 10));
            Assert.Equal((float)Aram.HealthMax * 0.5f, Aram.Health);
        }
    }
}
