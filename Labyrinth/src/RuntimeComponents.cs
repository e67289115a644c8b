/*
 * Runtime behaviour for four kinds of level geometry: pressure plates that sink while something
 * rides them, pivot platforms that tilt toward an evaluated target, hinged doors toggled by
 * interaction, and retractable doors that slide along a direction and can crush what blocks them.
 * Each class wraps a level model object, is set up by Initialize and advanced by Update, and
 * exposes its shape through _CollisionList and _DrawList. Movement is stored in Offset and read
 * back through Depth or Tilt properties marked IsGameState. Plates and retractable doors keep a
 * rider dictionary, filled and emptied through IRideable calls, that drives pressing and crush
 * immunity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Squared.Game;
using Squared.Game.Animation;
using Squared.Util;
using Squared.Util.Event;
using LabyrinthModel;
using Labyrinth.Framework;
using Labyrinth.Render;

namespace Labyrinth
{
    public class RuntimePressurePlate : RuntimeGeometry<LevelPressurePlate>, IRideable, ICollidable, IHasAnchor
    {
        // Maximum downward travel distance
        private float _MaxDepth;

        /// <summary>
        /// Used as a set of current riders; Dictionary.Add throws on a duplicate key, so a rider
        /// must stop riding before it can begin again.
        /// </summary>
        private Dictionary<IRider, bool> _Riders = new Dictionary<IRider,bool>();

        bool IRideable.TryBeginRiding(IRider rider) {
            _Riders.Add(rider, true);
            return true;
        }
        
        bool IRideable.TryStopRiding(IRider rider) {
            return _Riders.Remove(rider);
        }

        public RuntimePressurePlate (RuntimeLevel level, LevelPressurePlate plate) : base (level, plate) {
            // Trapezoid with 45-degree ramps as wide as Size.Y on each end; for Size (64,8) the
            // vertices are (0,8), (8,0), (56,0), (64,8).
            var polygon = new DrawablePolygon( 
                new[] {
                    new Vector2(0, plate.Size.Y),
                    new Vector2(plate.Size.Y, 0),
                    new Vector2(plate.Size.X - plate.Size.Y, 0),
                    new Vector2(plate.Size.X, plate.Size.Y)
                }
            );
            _CollisionList = _DrawList = new[] { polygon };
            // Leaves one unit of the plate above its rest line when fully pressed; with Size.Y 8
            // the plate sinks at most 7.
            _MaxDepth = plate.Size.Y - 1;
        }

        public override void Update () {
            base.Update ();

            // Any rider presses the plate down by PressSpeed each update; with none it rises by
            // RiseSpeed, both clamped to the 0..1 Depth range.
            if (_Riders.Count > 0)
                Depth = MathHelper.Clamp(Depth + LevelGeometry.PressSpeed, 0, 1);
            else
                Depth = MathHelper.Clamp(Depth - LevelGeometry.RiseSpeed, 0, 1);
        }

        public override void Initialize () {
            base.Initialize ();

            // Riders from a previous run would otherwise keep the plate pressed.
            _Riders.Clear();
            AllowWake = AllowSleep = true;
        }

        public override float? ComputeStandingY (float x1, float x2, float y) {
            var polygon = _CollisionList[0];
            // A span overlapping the flat top stands at Anchor.Y; otherwise it lies wholly left or
            // right of the top, and the matching ramp edge gives the height.
            if ((x2 >= polygon[1].X) && (x1 <= polygon[2].X)) {
                return Anchor.Y;
            } else if (x2 <= polygon[2].X) {
                return RuntimeTriangle.ComputeStandingY(polygon[0], polygon[1], x1, x2, y);
            } else {
                return RuntimeTriangle.ComputeStandingY(polygon[2], polygon[3], x1, x2, y);
            }
        }

        public bool State {
            get {
                // Reads as pressed as soon as the plate has moved at all, while setting it snaps
                // to fully up or fully down.
                return Depth > 0;
            }
            set {
                Depth = (value ? 1f : 0f);
            }
        }

        [IsGameState]
        public float Depth {
            get {
                // Depth is the fraction of _MaxDepth travelled; with _MaxDepth 7, Depth 0.5 stores
                // Offset.Y 3.5.
                return Offset.Y / _MaxDepth;
            }
            set {
                Offset = new Vector2(Offset.X, value * _MaxDepth);
            }
        }

        protected override Bounds GetBounds () {
            // Bounds span the unpressed size and ignore Offset.
            return new Bounds (Anchor, Anchor + LevelGeometry.Size);
        }
    }

    public class RuntimePivotPlatform : BasicRuntimeRectangle<LevelPivotPlatform> {
        /// <summary>
        /// Target tilt seen on the previous update, kept only to notice when the target changes.
        /// </summary>
        private float _LastTilt;

        [IsGameState]
        public float Tilt { get; set; }

        public RuntimePivotPlatform (RuntimeLevel level, LevelPivotPlatform platform)
            : base(level, platform) {
                UpdateShape();
        }

        public override void Initialize () {
            base.Initialize ();

            _LastTilt = LevelGeometry.Tilt.Evaluate(Game);
            AllowWake = AllowSleep = true;
        }

        public override void Update () {
            base.Update ();

            var dTilt = LevelGeometry.Tilt.Evaluate(this.Game);
            // The camera is attracted once per change of the target, not on every update while
            // tilting.
            if (dTilt != _LastTilt) {
                _LastTilt = dTilt;

                if (LevelGeometry.AttractCamera)
                    Game.CameraLookAt(Anchor + (LevelGeometry.Size * 0.5f), 3);
            }

            // The evaluated target is clamped to the normalized range -1..1 before Tilt moves
            // toward it.
            if (dTilt > 1)
                dTilt = 1;
            else if (dTilt < -1)
                dTilt = -1;

            // Tilt steps by TiltSpeed without overshooting; from 0 toward 1 with TiltSpeed 0.25 it
            // takes four updates. The shape is rebuilt only when Tilt changed.
            if (dTilt < Tilt) {
                Tilt -= this.LevelGeometry.TiltSpeed;
                if (Tilt < dTilt)
                    Tilt = dTilt;
                UpdateShape();
            } else if (dTilt > Tilt) {
                Tilt += this.LevelGeometry.TiltSpeed;
                if (Tilt > dTilt)
                    Tilt = dTilt;
                UpdateShape();
            }
        }

        protected void UpdateShape () {
            var tilt = Tilt;
            var height = LevelGeometry.Size.Y;

            // Positive tilt scales by MaxTilt and negative tilt by -MinTilt; with MinTilt -0.5, a
            // Tilt of -1 becomes -0.5.
            if (tilt > 0)
                tilt *= this.LevelGeometry.MaxTilt;
            else if (tilt < 0)
                tilt *= -this.LevelGeometry.MinTilt;

            var polygon = _CollisionList[0];
            // The left edge is raised and the right edge lowered by the same amount, keeping a
            // vertical thickness of height; with height 10 and scaled tilt 0.5 the top runs from
            // Offset.Y-5 to Offset.Y+5.
            polygon.SetVertex(0, new Vector2(Offset.X, Offset.Y - (tilt * height)));
            polygon.SetVertex(1, new Vector2(Offset.X + LevelGeometry.Size.X, Offset.Y + (tilt * height)));
            polygon.SetVertex(2, new Vector2(Offset.X + LevelGeometry.Size.X, Offset.Y + (tilt * height) + height));
            polygon.SetVertex(3, new Vector2(Offset.X, Offset.Y - (tilt * height) + height));
        }

        public override float? ComputeStandingY (float x1, float x2, float y) {
            var polygon = _CollisionList[0];
            // The polygon is moved to Anchor first so its top edge, vertices 0 and 1, is in the
            // coordinates the standing query uses.
            polygon.Position = Anchor;

            return RuntimeTriangle.ComputeStandingY(polygon[0], polygon[1], x1, x2, y);
        }

        protected override Bounds GetBounds () {
            // Bounds are padded vertically for the larger tilt limit, so they hold for any tilt
            // and need no update while the platform moves.
            var offset = Math.Abs(LevelGeometry.Size.Y) * Math.Max(Math.Abs(LevelGeometry.MaxTilt), Math.Abs(LevelGeometry.MinTilt));
            return Bounds.FromPoints(new Vector2(0, -offset) + Anchor, LevelGeometry.Size + Anchor + new Vector2(0, offset));
        }
    }

    public class RuntimeHingedDoor : RuntimeGeometry<LevelHingedDoor>, IInteractable, ISpriteContextTarget, IEventSource {
        /// <summary>
        /// Width is the blocking slab width, the two interact widths reach in front of and behind
        /// the hinge, and Height runs upward from Anchor.
        /// </summary>
        public static Constant<float> Width = 16, FrontInteractWidth = 80, RearInteractWidth = 50, Height = 160;

        public SpriteContext SpriteContext;

        [IsGameState]
        public bool Closed = true;
        public Animator Animator = new Animator();
        protected DrawablePolygon[] _ClosedGeometry;

        public RuntimeHingedDoor (RuntimeLevel level, LevelHingedDoor door)
            : base(level, door) {

            // Solid rectangle rising Height above Anchor and extending Width in the Facing
            // direction; it is the only collision shape while the door is closed.
            _ClosedGeometry = new DrawablePolygon[] {
                new DrawablePolygon(new Vector2[] {
                    new Vector2(0, -Height),
                    new Vector2(Width * door.Facing, -Height),
                    new Vector2(Width * door.Facing, 0),
                    new Vector2(0, 0),
                })
            };
            _DrawList = _ClosedGeometry;
        }

        public override void Initialize () {
            base.Initialize ();

            SpriteContext = new SpriteContext(this);

            // An open door swaps in the empty collision list so actors pass through.
            _CollisionList = Closed ? _ClosedGeometry : Labyrinth.Game.NullCollisionList;

            Animator.TimeProvider = RuntimeLevel.LocalTime;

            // Starts on the resting animation matching Closed, and the immediate Animator.Update
            // makes the first frame available before the first Draw.
            Sprite.PlayAnimation(Sprite, SpriteContext, Animator, Closed ? "Closed" : "Open", null);

            Animator.Update();

            AllowWake = AllowSleep = true;
        }

        public Sprite Sprite {
            get {
                return Game.Sprites["Door (Prison)"];
            }
        }

        public override void Update () {
            base.Update ();

            Animator.Update();

            // The closed slab follows Anchor every update, since both collision and the open-door
            // overlap test in CanInteract read it.
            _ClosedGeometry[0].Position = Anchor;
            _CollisionList = Closed ? _ClosedGeometry : Labyrinth.Game.NullCollisionList;
        }

        public override void Draw (DrawFlags flags, DrawParams options) {
            if (flags.Check(DrawFlags.Geometry)) {
                var group = (SpriteGroup)Animator.Group;

                // Nothing is drawn until an animation has set a group.
                if (group == null)
                    return;

                var frameIndex = Animator.Frame;
                var frame = group[frameIndex];
                var facing = LevelGeometry.Facing;

                var position = Anchor;
                // The sprite is centred on the slab by shifting half of Width in the Facing
                // direction; ToWorldSpace repeats this placement and must stay in step with it.
                position.X += Width * facing * 0.5f;

                SpriteEntity.Draw(
                    Game, frame,
                    facing, (int)LevelGeometry.Layer,
                    position,
                    SpriteEntity.GetDrawOrigin(group, frameIndex, facing),
                    1f, Colors.White, Color.TransparentBlack
                );
            }

            base.Draw(flags, options);
        }

        Vector2 ISpriteContextTarget.ToWorldSpace (Vector2 markerPosition) {
            var group = (SpriteGroup)Animator.Group;
            var frameIndex = Animator.Frame;
            var facing = LevelGeometry.Facing;

            var position = Anchor;
            position.X += Width * facing * 0.5f;

            var offset = SpriteEntity.GetDrawOrigin(group, frameIndex, facing);
            Vector2 result;
            // World position is draw origin plus marker position plus the door position, the same
            // placement Draw uses.
            Vector2.Add(ref offset, ref markerPosition, out result);
            Vector2.Add(ref result, ref position, out result);

            return result;
        }

        protected override Bounds GetBounds () {
            // The interaction zone reaches RearInteractWidth behind the hinge and
            // FrontInteractWidth in front of it, up to Height.
            var topLeft = Anchor + new Vector2(-LevelGeometry.Facing * RearInteractWidth, 0);
            var bottomRight = Anchor + new Vector2(LevelGeometry.Facing * FrontInteractWidth, -Height);

            return new Bounds(topLeft, bottomRight);
        }

        bool IInteractable.CanInteract (IHasBounds interactor) {
            // An open door refuses interaction from anything overlapping its closed slab, so it
            // cannot close onto someone in the doorway.
            if (!Closed) {
                var openedBounds = _ClosedGeometry[0].Bounds;
                if (openedBounds.Intersects(interactor.Bounds))
                    return false;
            }

            return interactor.Bounds.Intersects(Bounds);
        }

        void IInteractable.BeginInteract (IHasBounds interactor) {
        }

        void IInteractable.EndInteract (IHasBounds interactor) {
            // The lock is checked only while closed, so a locked door that is open can still be
            // closed. An unspecified Locked expression never locks.
            if (Closed && LevelGeometry.Locked.Specified && LevelGeometry.Locked.Evaluate(Game)) {
                Game.ShowMessage("The door is locked.", MessageStyle.AutoClose | MessageStyle.Passive);
                return;
            }

            Closed = !Closed;

            // The transition animations play after Closed flips, so collision changes on the next
            // Update while the sprite is still moving.
            Sprite.PlayAnimation(Sprite, SpriteContext, Animator, Closed ? "Closing" : "Opening", null);
        }

        public string GetInteractLegend () {
            if (!Closed)
                return "Legend_Door_Opened";

            return "Legend_Door_Closed";
        }

        string ISpriteContextTarget.TriggerContext {
            get { return null; }
        }

        string IEventSource.CategoryName {
            get { return "Door"; }
        }
    }

    public class RuntimeRetractableDoor : BasicRuntimeRectangle<LevelRetractableDoor>, IRideable, ICollidable, IHasAnchor, IClingable {
        /// <summary>
        /// Riders are exempt from crushing damage; as with the plate, a rider must stop before
        /// beginning again.
        /// </summary>
        private Dictionary<IRider, bool> _Riders = new Dictionary<IRider, bool>();

        bool IRideable.TryBeginRiding(IRider rider) {
            _Riders.Add(rider, true);
            return true;
        }
        
        bool IRideable.TryStopRiding(IRider rider) {
            return _Riders.Remove(rider);
        }

        public RuntimeRetractableDoor (RuntimeLevel level, LevelRetractableDoor door)
            : base(level, door) {

            // Normalizes the model's direction in place so ComputeOffset and Depth work with a
            // unit vector.
            door.OpenDirection = Vector2.Normalize(door.OpenDirection);
            // Built once so every Update passes the same delegate to ApplyMotion.
            ApplyCrushingDamage = new Action<RuntimeEntity, float>(_ApplyCrushingDamage);
        }

        private Action<RuntimeEntity, float> ApplyCrushingDamage;
        protected void _ApplyCrushingDamage (RuntimeEntity entity, float crushingDistance) {
            // Damage scales with how far the door tried to push into the entity; zero or negative
            // damage does nothing.
            float damage = crushingDistance * LevelGeometry.CrushingDamage;
            if (damage <= 0)
                return;

            // We're riding on this door, so don't let it crush us
            if ((entity != null) && (_Riders.ContainsKey(entity)))
                return;

            var hHealth = entity as IHasHealth;
            // The crush spray appears only when Injure reports that damage was applied.
            if ((hHealth != null) && hHealth.Injure(this, damage)) {
                Game.SpawnCrushSpray(
                    Vector2.Normalize(LevelGeometry.Size), entity.Bounds
                );
            }
        }

        private LabyrinthModel.TileInfo BeginTile;
        private LabyrinthModel.TileInfo MidTile;
        private LabyrinthModel.TileInfo EndTile;

        private LoopingCue MovingCue;

        public override void Initialize () {
            base.Initialize ();

            MovingCue = new LoopingCue(Game.Audio, this, "Loops", "Retractable Door Moving");

            // Re-resolve the tiles whenever the tilesets are reloaded.
            RuntimeLevel.EventBus.Subscribe(
                Game, "TilesetsReloaded",
                (e) => {
                    // Tiles are looked up again after a reload, so Draw picks up the new tileset.
                    ResolveTiles();
                }
            );

            ResolveTiles();

            AllowWake = AllowSleep = true;
        }

        public override void Dispose () {
            MovingCue.Dispose();
        }

        protected void ResolveTiles () {
            var pieceTag = LevelGeometry.TileName;
            // The template gets h for a door wider than tall and v otherwise, then b, m and e give
            // the begin, middle and end pieces; for Size (96,16) all three names carry h.
            pieceTag = pieceTag.Replace("{direction}", (Math.Abs(LevelGeometry.Size.X) > Math.Abs(LevelGeometry.Size.Y)) ? "h" : "v");

            BeginTile = Game.ResolveTile(pieceTag.Replace("{piece}", "b"));
            MidTile = Game.ResolveTile(pieceTag.Replace("{piece}", "m"));
            EndTile = Game.ResolveTile(pieceTag.Replace("{piece}", "e"));
        }

        /// <summary>
        /// Sign of movement on the previous update, so the cue ramp starts only when the direction
        /// changes.
        /// </summary>
        int oldDirection;

        public override void Update () {
            base.Update ();

            var size = new Vector2(
                Math.Abs(LevelGeometry.Size.X),
                Math.Abs(LevelGeometry.Size.Y)
            );

            var centerAnchor = Anchor + (LevelGeometry.Size * 0.5f);

            var targetState = LevelGeometry.State.Evaluate(Game);
            var currentState = Depth;
            var newState = currentState;
            // The camera is attracted only when the door is more than halfway from its target.
            if ( (Math.Abs(targetState - currentState) > 0.5f) && (LevelGeometry.AttractCamera) )
                Game.CameraLookAt(centerAnchor, 3);

            var direction = Math.Sign(targetState - currentState);
            // Opening clamps to 0..target and closing to target..1, so a step never passes the
            // target; from 0.2 toward 1 with OpenSpeed 0.05 the next state is 0.25.
            if (direction > 0) {
                newState = MathHelper.Clamp(currentState + LevelGeometry.OpenSpeed, 0f, targetState);
            } else if (direction < 0) {
                newState = MathHelper.Clamp(currentState - LevelGeometry.CloseSpeed, targetState, 1f);
            }

            if (newState != currentState) {
                if (LevelGeometry.EmitGroundDust) {
                    Game.SpawnSmokePuff(
                        centerAnchor - Offset + size * LevelGeometry.OpenDirection * 0.5f,
                        20, 0.55f
                    );
                }

                var desiredOffset = ComputeOffset(newState);

                var delta = desiredOffset - Offset;
                // ApplyMotion returns how far the door actually moved, which can be less than
                // requested when something blocks it.
                var movedDelta = ApplyMotion(delta, ApplyCrushingDamage);

                // The step is scaled by the fraction actually moved; moving half the requested
                // distance from 0.2 toward 0.25 gives 0.225.
                var actualNewState = currentState + ((newState - currentState) * (movedDelta.Length() / delta.Length()));

                // Dust puffs at the closed end on reaching fully closed, and at the open end on
                // reaching fully open unless ground dust is already emitted while moving.
                if (actualNewState <= 0) {
                    Game.SpawnSmokePuff(
                        centerAnchor - (size * LevelGeometry.OpenDirection * 0.5f),
                        24, 1f
                    );
                } else if ((actualNewState >= 1) && (!LevelGeometry.EmitGroundDust)) {
                    Game.SpawnSmokePuff(
                        centerAnchor + (size * LevelGeometry.OpenDirection * 0.5f),
                        24, 1f
                    );
                }

                // The loop plays only during updates where the state changed, and stops on the
                // first update that does not move.
                MovingCue.Play();

                if (oldDirection != direction)
                    MovingCue.BeginRamp(
                        "MovementDirection", direction, 0.5f
                    );
            } else {
                MovingCue.Stop();
            }

            oldDirection = direction;
        }

        public override void Draw (DrawFlags flags, DrawParams options) {
            var drawList = GetDrawList();

            // Tiled drawing needs all three tile pieces; if any failed to resolve, the plain
            // polygon is drawn instead.
            var fancy = ((BeginTile != null) && (MidTile != null) && (EndTile != null));

            if (flags.Check(DrawFlags.Geometry)) {
                if (fancy) {
                    var bounds = this.Bounds;
                    using (var batch = Game.BeginBitmapBatch(true, (int)LevelGeometry.Layer, BlendModes.AlphaPremultiplied)) {
                        batch.DrawCappedBitmapStrip(
                            bounds, null, BeginTile, MidTile, EndTile, 0, RuntimeLevel.LocalTime
                        );
                    }
                } else {
                    using (var batch = Game.BeginPrimitiveBatch(true, (int)LevelGeometry.Layer, BlendModes.Alpha))
                        drawList[0].Draw(batch, options);
                }
            }
            if (flags.Check(DrawFlags.DebugGeometry)) {
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha))
                    drawList[0].DrawOutline(batch, options);
            }
            if (flags.Check(DrawFlags.Selected)) {
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Debug + 1, BlendModes.Alpha)) {
                    drawList[0].Draw(batch, options.MultiplyOpacity(0.5f));
                    drawList[0].DrawOutline(batch, options);
                }
            }
            if (flags.Check(DrawFlags.DebugHUD)) {
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha))
                    drawList[0].DrawOutline(batch, options);
            }

            // With a State expression, the debug view outlines the fully open position in red,
            // moving the polygon there temporarily and restoring it so later drawing and collision
            // are unchanged.
            if (flags.Check(DrawFlags.DebugGeometry) && LevelGeometry.State.Specified) {
                var oldPos = drawList[0].Position;
                drawList[0].Position = ComputeOffset(1) + LevelGeometry.Anchor;
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha))
                    drawList[0].DrawOutline(batch, new DrawParams { Color = Color.Red });
                drawList[0].Position = oldPos;
            }
        }

        protected Vector2 ComputeOffset (float depth) {
            var size = new Vector2(
                Math.Abs(LevelGeometry.Size.X),
                Math.Abs(LevelGeometry.Size.Y)
            );
            // Offset is the door size times depth along OpenDirection, component-wise; for size
            // (16,96), direction (0,-1) and depth 0.5 it is (0,-48).
            return size * depth * LevelGeometry.OpenDirection;
        }

        [IsGameState]
        public float Depth {
            get {
                var size = new Vector2(
                    Math.Abs(LevelGeometry.Size.X),
                    Math.Abs(LevelGeometry.Size.Y)
                );
                // The component-wise product with OpenDirection drops sideways offset, and the
                // length ratio gives the fraction travelled; Offset (0,-48) with size (16,96) and
                // direction (0,-1) reads 48/96 = 0.5. The result is never negative.
                var actualOffset = Offset * LevelGeometry.OpenDirection;
                return actualOffset.Length() / (size * LevelGeometry.OpenDirection).Length();
            }
            set {
                Offset = ComputeOffset(value);
            }
        }

        bool IClingable.Clingable {
            get {
                return LevelGeometry.Clingable;
            }
        }
    }
}
