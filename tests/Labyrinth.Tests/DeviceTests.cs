using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Labyrinth.Render;
using LabyrinthModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Labyrinth.Tests {
    // The level devices of the first level (The Resevoir), worked by Aram through keys in the running game.
    public class DeviceTests {
        static Aram Aram {
            get { return TestGame.Game.Aram; }
        }

        static T Get<T> (string name) where T : class {
            return (T)TestGame.Game.RuntimeLevel[name];
        }

        // Aram standing still and unhurt at (x, y), facing right.
        static void Place (float x, float y = 0) {
            if (!TestGame.Game.GameRunning)
                TestGame.StartNewGame();
            Keyboard.PressedKeys.Clear();
            TestGame.Step();
            Assert.True(TestGame.StepUntil(() => !Aram.Dead && !Aram.Teleporting && !Aram.TeleportRecovering && !Aram.Mantling && !Aram.Interacting && !Aram.InteractWindDown && (Aram.ChainLock == null) && !Aram.Flinching));
            Aram.Position = new Vector2(x, y);
            Aram.Velocity = Vector2.Zero;
            Aram.Facing = 1;
            Aram.HealthPool.Health = (float)Aram.HealthMax;
            TestGame.Step();
            Assert.True(TestGame.StepUntil(() => !Aram.Jumping && !Aram.Crouching && !Aram.Backdashing && (Aram.Velocity.X == 0), 120));
        }

        // Attack held, then let go: a switch flips on the release, a crank turns while held.
        static void Interact (int frames) {
            Keyboard.PressedKeys.Add(Keys.Z);
            TestGame.Step(frames);
            Keyboard.PressedKeys.Remove(Keys.Z);
            Assert.True(TestGame.StepUntil(() => !Aram.Interacting && !Aram.InteractWindDown, 120));
        }

        static object Field (object obj, string name) {
            return obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
        }

        // The draw calls of type C that an object's geometry puts into the batches of a frame of its own.
        static C[] Drawn<C> (IRuntimeGeometry geometry) {
            var frame = TestGame.Game.PendingFrame = TestGame.Game.RenderManager.CreateFrame();
            geometry.Draw(DrawFlags.Geometry, default(DrawParams));
            TestGame.Game.PendingFrame = null;
            return ((List<Batch>)Field(frame, "_Batches")).SelectMany(b => ((IEnumerable)Field(b, "_Calls")).Cast<object>()).OfType<C>().ToArray();
        }

        static string Text (ExtendedString text) {
            return String.Concat(text.Items.Select(i => i.Text));
        }

        [Fact]
        public void SwitchMovesThePlatformAndUnlocksTheDoor () {
            var swtch = Get<RuntimeSwitch>("Switch1");
            var platform = Get<RuntimeMovingPlatform>("Platform1");
            var door = Get<RuntimeHingedDoor>("Door1");
            Place(3950);
            swtch.State = false;
            door.Closed = true;

            // Door1 is locked while "not Switch1.State" holds: it stays shut with a message.
            Interact(5);
            Assert.True(door.Closed);
            Assert.Contains(TestGame.Game.Components.OfType<Message>(), m => Text(m.Pages[0]) == "The door is locked.");

            // Platform1 moves at "Switch1.State ? 2 : 0", so it waits until the switch is pulled.
            var top = platform.Bounds.TopLeft.Y;
            TestGame.Step(5);
            Assert.Equal(top, platform.Bounds.TopLeft.Y);
            Place(2100);
            Interact(20);
            Assert.True(swtch.State);

            // It lifts Aram standing on it.
            top = platform.Bounds.TopLeft.Y;
            Aram.Position = new Vector2(platform.Bounds.Center.X, top);
            TestGame.Step(20);
            Assert.True(platform.Bounds.TopLeft.Y < top - 30);
            Assert.Equal(platform.Bounds.TopLeft.Y, Aram.Position.Y, 1);

            // Now the door opens and lets him through.
            Place(3950);
            Interact(5);
            Assert.False(door.Closed);
            Keyboard.PressedKeys.Add(Keys.Right);
            TestGame.Step(20);
            Keyboard.PressedKeys.Clear();
            Assert.True(Aram.Position.X > 4040);

            // Its lever is drawn turned over a back plate (sort key 0) that stays upright at the anchor.
            var plate = Drawn<BitmapDrawCall>(swtch).Single(c => c.SortKey == 0);
            Assert.Equal(0, plate.Rotation);
            Assert.Equal(swtch.Anchor, plate.Position);
        }

        [Fact]
        public void CrankRaisesTheGateWhileHeld () {
            var crank = Get<RuntimeCrank>("Crank1");
            var gate = Get<RuntimeRetractableDoor>("CrankGate");
            Place(1820);
            crank.State = 0;
            Assert.True(TestGame.StepUntil(() => gate.Depth == 0, 300));
            var closed = gate.Bounds;

            // CrankGate's State is "Crank1.State": it rises with the crank.
            Keyboard.PressedKeys.Add(Keys.Z);
            TestGame.Step(80);
            Assert.Equal(1, crank.State);
            Assert.Equal(1, gate.Depth, 2);
            Assert.Equal(closed.TopLeft.Y - 300, gate.Bounds.TopLeft.Y, 1);
            // Let go, the crank slowly unwinds and the gate follows it down.
            Keyboard.PressedKeys.Remove(Keys.Z);
            Assert.True(TestGame.StepUntil(() => !Aram.Interacting && !Aram.InteractWindDown, 120));
            Assert.InRange(crank.State, 0.5f, 0.99f);
            Assert.Equal(crank.State, gate.Depth, 2);

            // While it is up Aram walks under it.
            Keyboard.PressedKeys.Add(Keys.Right);
            TestGame.Step(35);
            Keyboard.PressedKeys.Clear();
            Assert.True(Aram.Position.X > 2000);

            // Without its front tile the crank still draws its handle (sort key 1).
            var tile = typeof(RuntimeCrank).GetField("FrontTile", BindingFlags.NonPublic | BindingFlags.Instance);
            var front = tile.GetValue(crank);
            tile.SetValue(crank, null);
            try {
                Assert.Contains(Drawn<BitmapDrawCall>(crank), c => c.SortKey == 1);
            } finally {
                tile.SetValue(crank, front);
            }
        }

        [Fact]
        public void PressurePlateTiltsThePivot () {
            var plate = Get<RuntimePressurePlate>("PressurePlate1");
            var pivot = Get<RuntimePivotPlatform>("Pivot1");
            // Standing on the plate presses it down; Pivot1's Tilt is "PressurePlate1.Depth".
            Place(2470, -12);
            Assert.True(TestGame.StepUntil(() => plate.Depth == 1, 120));
            Assert.True(TestGame.StepUntil(() => pivot.Tilt == 1, 120));
            Assert.Equal(plate.Bounds.TopLeft.Y, Aram.Position.Y, 1);
            // Tilted, its left end is up and its right end down by its height (20) each.
            var top = pivot.GetCollisionList()[0];
            Assert.Equal(-240, top[0].Y, 1);
            Assert.Equal(-200, top[1].Y, 1);

            Place(2300);
            Assert.True(TestGame.StepUntil(() => plate.Depth == 0, 120));
            Assert.True(TestGame.StepUntil(() => pivot.Tilt == 0, 120));
        }

        [Fact]
        public void OneWayPlateLetsAramUpThroughAndHoldsHim () {
            // Rising through OneWay1 (x 3720-3840, y -200 to -180) from below, he lands on its top.
            Place(3780);
            TestGame.Press(Keys.Space);
            Assert.True(TestGame.StepUntil(() => !Aram.Jumping, 120));
            Assert.Equal(-200, Aram.Position.Y);

            // Dropped from above through Mask1 (x 3720-3840, y -700 to -500), which blocks nothing, he
            // stops on it again.
            Aram.Position = new Vector2(3780, -650);
            Assert.True(TestGame.StepUntil(() => Aram.Jumping, 5));
            Assert.True(TestGame.StepUntil(() => !Aram.Jumping, 120));
            Assert.Equal(-200, Aram.Position.Y);
        }

        [Fact]
        public void WaterSlowsAndPushesAram () {
            // Dropped through Waterfall1 (x 2850-2882), which blocks nothing, into Pool1 (x 2800-3100,
            // water from y 0 down to its bottom at y 100).
            Place(2700);
            // The pool's fish hold their bites, so only the water moves him.
            foreach (var fish in TestGame.Game.RuntimeLevel.Entities.OfType<Monsters.Fish>())
                fish.LastAttack = fish.LocalTime.Ticks + TimeSpan.FromMinutes(10).Ticks;
            Aram.Position = new Vector2(2866, -300);
            Assert.True(TestGame.StepUntil(() => Aram.Position.Y > 0, 120));
            Assert.Equal((float)Aram.FallSpeed, Aram.Velocity.Y);
            // In the water his fall slows down towards half the speed.
            TestGame.Step();
            Assert.Equal("Water", Aram.ActiveMaterial.Name);
            TestGame.Step(10);
            Assert.True(Aram.Velocity.Y < (float)Aram.FallSpeed - 2);
            Assert.True(TestGame.StepUntil(() => !Aram.Jumping, 120));
            Assert.Equal(100, Aram.Position.Y);

            // Running is capped lower than on stone.
            Keyboard.PressedKeys.Add(Keys.Right);
            TestGame.Step(20);
            Keyboard.PressedKeys.Clear();
            Assert.InRange(Aram.Velocity.X, 5, (float)Aram.RunSpeed * SurfaceMaterials.Water.MaximumHorizontalVelocity);

            // Standing still, the current carries him along.
            Place(2950, 100);
            var x = Aram.Position.X;
            TestGame.Step(30);
            Assert.True(Aram.Position.X < x - 5);

            // Waterfall1 still and falling from y -1200, its top out of view: its middle is drawn down the part in view
            // all the same.
            var fall = Get<RuntimeFallingFluid>("Waterfall1");
            var pool = Get<RuntimeFluid>("Pool1");
            var water = pool.GetWaterBounds();
            fall.LevelGeometry.FlowSpeed = 0;
            fall.LevelGeometry.Anchor = new Vector2(2850, -1200);
            fall.LevelGeometry.Size = new Vector2(32, 1200);
            pool.LevelGeometry.FlowDownLeft = true;
            try {
                Assert.True(TestGame.Game.Camera.Bounds.TopLeft.Y > -1000);
                Assert.True(Drawn<BitmapDrawCall>(fall).Length > 2);
                // Pool1 spilling over its left edge: the fall is drawn past that edge, as wide as the water is deep.
                var fan = Drawn<PrimitiveDrawCall<VertexPositionColorTexture>>(pool).Single(c => c.PrimitiveType == PrimitiveType.TriangleFan);
                Assert.All(fan.Vertices.Skip(fan.VertexOffset).Take(fan.VertexCount), v => Assert.InRange(v.Position.X, water.TopLeft.X - water.Size.Y, water.TopLeft.X));
            } finally {
                fall.LevelGeometry.FlowSpeed = new LevelFallingFluid().FlowSpeed;
                fall.LevelGeometry.Anchor = new Vector2(2850, -400);
                fall.LevelGeometry.Size = new Vector2(32, 400);
                pool.LevelGeometry.FlowDownLeft = false;
            }
        }

        [Fact]
        public void SpikesHurt () {
            Place(3440);
            Keyboard.PressedKeys.Add(Keys.Right);
            Assert.True(TestGame.StepUntil(() => Aram.Health < (float)Aram.HealthMax, 60));
            Keyboard.PressedKeys.Clear();
            Assert.True(Aram.Bounds.BottomRight.X > 3500);
            // Standing in them keeps hurting.
            var health = Aram.Health;
            TestGame.Step(10);
            Assert.True(Aram.Health < health);

            // A flat strip has no teeth: it neither glints nor draws any.
            var flat = new RuntimeSpikeStrip(TestGame.Game.RuntimeLevel, new LevelSpikeStrip { Name = "Flat", Anchor = new Vector2(3600, 0), Size = new Vector2(96, 0), Direction = new Vector2(0, -1) });
            flat.Initialize();
            var chance = RuntimeSpikeStrip.GlintChance.Value;
            RuntimeSpikeStrip.GlintChance.Value = 1;
            try {
                flat.Update();
            } finally {
                RuntimeSpikeStrip.GlintChance.Value = chance;
            }
            Assert.Empty(Drawn<BitmapDrawCall>(flat));
        }

        [Fact]
        public void ClingPlateHoldsAramAndHeReboundsOffIt () {
            // Falling past GripPlate1 (x 960-992, top y = -500) with Right held, he clings to it.
            Place(800);
            Aram.Position = new Vector2(920, -440);
            Aram.Velocity = new Vector2(4, 0);
            Keyboard.PressedKeys.Add(Keys.Right);
            Assert.True(TestGame.StepUntil(() => Aram.LedgeClinging, 30));
            Keyboard.PressedKeys.Clear();
            TestGame.Step(5);
            Assert.True(Aram.LedgeClinging);
            var y = Aram.Position.Y;

            // Jump rebounds off it: up and away.
            TestGame.Press(Keys.Space);
            Assert.False(Aram.LedgeClinging);
            Assert.True(Aram.WallJumping);
            Assert.True(Aram.Velocity.X < -10);
            TestGame.Step(10);
            Assert.True(Aram.Position.Y < y - 50);
            Assert.True(Aram.Position.X < 900);
        }
    }
}
