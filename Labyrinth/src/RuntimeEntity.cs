/*
 * Base class for objects placed in a level. Position is stored as an offset from a level anchor,
 * and a one-polygon collision shape is kept. Motion is applied in separate X and Y steps, each
 * resolved through the level's obstruction test and optionally snapped onto the ground. PreUpdate
 * carries the entity along with the surface it stands on, using a stored riding offset. PostUpdate
 * re-detects ridden surfaces, fluid entry and overlapping regions, and raises region enter and
 * leave callbacks. Update runs attack-shape hit detection. A render helper at the end counts
 * primitives per vertex count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Task;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth {
    public abstract class RuntimeEntity : INamedObject, IHasBounds, IRideable, IRider, ICollidable, IHasAnchor, Labyrinth.Framework.IAudioEmitter, IEventSource, IDisposable, IUpdateable {
        public RuntimeLevel RuntimeLevel;
        protected Vector2 _Velocity;
        protected Vector2 _LastActualVelocity;
        protected Vector2 _Offset;

        internal StandingSurfaceVisitor _StandingSurfaceVisitor;
        internal EntityObstructionChecker _ObstructionChecker;
        internal EntityMotionResolver _MotionResolver;
        internal RidingUpdateVisitor _RidingUpdateVisitor;

        /// <summary>
        /// Shape used to compute whether the entity is hitting other entities as part of an attack
        /// </summary>
        protected DrawablePolygon _AttackShape = null;

        /// <summary>
        /// Entities hit by the attack shape, and the overlap area of the first hit with each one
        /// </summary>
        protected Dictionary<RuntimeEntity, Bounds> _AttackHitList = new Dictionary<RuntimeEntity, Bounds>();
        /// <summary>
        /// Replaced by a one-quad list in SetBoundingBox when it has no polygons.
        /// </summary>
        protected DrawablePolygon[] _CollisionList = Game.NullCollisionList;

        /// <summary>
        /// Cached box size. The -999 values keep the first SetBoundingBox call from matching this
        /// cache. _BoundY1 holds the negative height, which is the top edge relative to the feet.
        /// </summary>
        protected float _BoundW = -999, _BoundH = -999, _BoundY1;

        protected RuntimeFluid _Fluid;
        public ScalableTimeProvider LocalTime;
        protected ICollidable _StandingOn;
        protected int _UpdateOrder, _DrawOrder;

        /// <summary>
        /// _Riders is a set of entities riding this one. _Riding maps each surface this entity
        /// rides to the _RidingFlag pass that last saw it.
        /// </summary>
        protected Dictionary<IRider, bool> _Riders = new Dictionary<IRider, bool>();
        protected Dictionary<IRideable, int> _Riding = new Dictionary<IRideable, int>();
        /// <summary>
        /// Incremented by each PostUpdate and used as a generation stamp to find ridden surfaces
        /// that were not seen in the latest pass.
        /// </summary>
        protected int _RidingFlag = 0;
        /// <summary>
        /// Offset from the StandingOn anchor that PreUpdate restores, so the entity moves with its
        /// surface.
        /// </summary>
        protected Vector2 _RidingOffset = Vector2.Zero;
        protected bool _BoundsDirty = false;

        /// <summary>
        /// _NewRegions is per-call scratch space for RegionUpdate; _ActiveRegions persists between
        /// calls.
        /// </summary>
        protected Dictionary<RuntimeRegion, bool> _NewRegions = new Dictionary<RuntimeRegion, bool>();
        protected UnorderedList<RuntimeRegion> _ActiveRegions = new UnorderedList<RuntimeRegion>();
        [IsGameState]
        public bool Dead { get; set; }
        protected string _Race;

        public RuntimeEntity (RuntimeLevel level) {
            RuntimeLevel = level;
            // Each entity gets its own clock scaled from the level's clock.
            LocalTime = new ScalableTimeProvider(level.LocalTime);
            _Race = "DefaultRace";

            _StandingSurfaceVisitor = new StandingSurfaceVisitor(this);
            _RidingUpdateVisitor = new RidingUpdateVisitor(this);
            _MotionResolver = new EntityMotionResolver(this);
            _ObstructionChecker = new EntityObstructionChecker(this);

            AllowWake = true;
            AllowSleep = true;
        }

        public Game Game {
            get {
                return RuntimeLevel.Game;
            }
        }

        [IsGameState]
        public Vector2 Velocity {
            get {
                return _Velocity;
            }
            set {
                _Velocity = value;
            }
        }

        public float VelocityX {
            get {
                return _Velocity.X;
            }
            set {
                _Velocity.X = value;
            }
        }

        public float VelocityY {
            get {
                return _Velocity.Y;
            }
            set {
                _Velocity.Y = value;
            }
        }

        public bool AllowWake {
            get;
            set;
        }

        public bool AllowSleep {
            get;
            set;
        }

        protected virtual Vector2 GetLevelAnchor () {
            return Vector2.Zero;
        }

        [IsGameState]
        public Vector2 Position {
            get {
                var levelAnchor = GetLevelAnchor();
                // The world position is the stored offset plus the anchor, which is zero in this
                // base class.
                return _Offset + levelAnchor;
            }
            set {
                SetPosition(value);

                // Public position changes also reset the riding offset, so PreUpdate does not pull
                // the entity back to its old spot on the surface.
                if (_StandingOn != null) {
                    _RidingOffset = value - StandingOn.Anchor;
                }
            }
        }

        protected void SetPosition (Vector2 newPosition) {
            var levelAnchor = GetLevelAnchor();
            _Offset = (newPosition - levelAnchor).Round(2);
            // Marks the bounds dirty so the level is told about the move at the next
            // AutoUpdateBounds.
            _BoundsDirty = true;
        }

        protected void ClearAttackShape () {
            _AttackShape = null;
        }

        public DrawablePolygon[] GetCollisionList () {
            return GetCollisionList(Position);
        }

        /// <summary>
        /// The shared polygons are moved in place and the same array is returned. A probe at
        /// another position therefore leaves the shape there until the next call.
        /// </summary>
        public DrawablePolygon[] GetCollisionList (Vector2 position) {
            var l = _CollisionList.Length;
            for (int i = 0; i < l; i++) {
                _CollisionList[i].Position = position;
            }

            return _CollisionList;
        }

        public virtual bool ShouldObstruct (ICollidable obj) {
            var e = obj as RuntimeEntity;
            if (e != null) {
                // Phasing on either entity disables obstruction between them; objects that are not
                // entities always obstruct.
                if (e.Phasing || this.Phasing)
                    return false;
            }

            return true;
        }

        public virtual void Dispose () {
        }

        public virtual void Initialize () {
            _Riders.Clear();
            _Riding.Clear();
            _BoundsDirty = true;
        }

        public virtual bool Phasing {
            get;
            protected set;
        }

        public bool Enabled {
            get {
                return true;
            }
        }

        Vector2 IHasAnchor.Anchor {
            get {
                return Position;
            }
        }

        public Bounds Bounds {
            get {
                return GetBounds();
            }
        }

        protected virtual Bounds GetBounds () {
            // Only the first polygon defines the bounds. With no polygons the bounds are a
            // zero-size box at Position.
            if (_CollisionList.Length > 0) {
                _CollisionList[0].Position = Position;
                return _CollisionList[0].Bounds;
            } else
                return new Bounds(this.Position, this.Position);
        }

        protected void AutoUpdateBounds () {
            if (_BoundsDirty) {
                _BoundsDirty = false;
                // The level is notified once per change, however many position updates happened
                // before.
                RuntimeLevel.ObjectBoundsChanged(this);
            }
        }

        protected void PreUpdate () {
            AutoUpdateBounds();

            // PreUpdate follows the surface in three probes: vertical, then horizontal, then
            // vertical again. Each moves only if the target is more than 0.05 away and
            // unobstructed. The second vertical probe retries a move that was blocked before the
            // horizontal shift.
            if (_StandingOn != null) {
                var offset = this._RidingOffset;
                // The first probe keeps X and takes Y from the surface anchor plus the stored
                // offset.
                var newPosition = new Vector2(this.Position.X, StandingOn.Anchor.Y + offset.Y);
                float worldLength;
                worldLength = (this.Position - newPosition).Length ();
                if (
                    (worldLength > .05f) && 
                    (this.FindObstructionAt(newPosition, false) == null)
                    ) {
                    SetPosition(newPosition);
                }

                newPosition = new Vector2(StandingOn.Anchor.X + offset.X, this.Position.Y);
                worldLength = (this.Position - newPosition).Length ();
                if (
                    (worldLength > .05f) && 
                    (this.FindObstructionAt(newPosition, false) == null)
                    ) {
                    SetPosition(newPosition);
                }

                newPosition = new Vector2(this.Position.X, StandingOn.Anchor.Y + offset.Y);
                worldLength = (this.Position - newPosition).Length ();
                if (
                    (worldLength > .05f) &&
                    (this.FindObstructionAt(newPosition, false) == null)
                    ) {
                    SetPosition(newPosition);
                }
            }
        }

        public virtual void Update () {
            UpdateAttackShape();
        }

        public virtual bool ShouldAttackHit (RuntimeEntity e) {
            return true;
        }

        protected void UpdateAttackShape () {
            // There is no attack shape while none is active.
            if (_AttackShape == null)
                return;

            _AttackShape.Position = Position;
            var bounds = _AttackShape.Bounds;
            int c;
            // A spatial query by bounds narrows the candidates before the exact polygon tests.
            using (var items = RuntimeLevel.Entities.GetItemsFromBounds(bounds))
            using (var buffer = items.GetAsBuffer(out c)) {
                for (var i = 0; i < c; i++) {
                    var e = buffer.Data[i].Item;
                    if (ReferenceEquals(e, this))
                        continue;

                    if (!ShouldAttackHit(e))
                        continue;
                    if (!buffer.Data[i].Bounds.Intersects(bounds))
                        continue;

                    var eCl = e.GetCollisionList();
                    bool intersect = false;
                    Bounds? overlapBounds = null;
                    var l = eCl.Length;
                    // The impact area comes from the first intersecting polygon and is the
                    // intersection of the attack bounds with that polygon's bounds.
                    for (int j = 0; j < l; j++) {
                        if (!Geometry.DoPolygonsIntersect(_AttackShape, eCl[j]))
                            continue;

                        overlapBounds = Bounds.FromIntersection(bounds, eCl[j].Bounds);
                        intersect = true;
                        break;
                    }

                    // An entity is reported at most once while it is in _AttackHitList, and this
                    // method never clears that list.
                    if (intersect && !_AttackHitList.ContainsKey(e)) {
                        _AttackHitList.Add(e, overlapBounds.Value);
                        OnAttackHitEntity(e, overlapBounds.Value);
                    }
                }
            }
        }

        protected virtual Bounds GetStandingBounds () {
            return Bounds;
        }

        protected float? ComputeStandingY (ref Bounds bounds) {
            _StandingSurfaceVisitor.Reset();
            _StandingSurfaceVisitor.Bounds = bounds;
            // The visitor collects the surfaces within the bounds; each then reports a standing Y
            // for the span between the box's left and right edges.
            RuntimeLevel.ObstructionTest(_StandingSurfaceVisitor, ObstructionFlags.All);

            float result = float.MaxValue;
            var positionY = Position.Y;
            var left = bounds.TopLeft.X;
            var right = bounds.BottomRight.X;
            foreach (var item in _StandingSurfaceVisitor.Results) {
                var y = item.ComputeStandingY(left, right, positionY);
                // The smallest Y is kept. Y grows downward here, since the collision box runs up
                // to -height, so this is the highest surface.
                if (y.HasValue)
                    result = Math.Min(result, y.Value);
            }

            // Math.Min propagates NaN, so a NaN from any surface reaches this check and breaks
            // into an attached debugger.
            if (float.IsNaN(result))
                Debugger.Break();

            if (result == float.MaxValue)
                return null;
            else
                return result;
        }

        protected float? ComputeStandingY (Vector2 velocity, float projectionDistance) {
            var bounds = GetStandingBounds();
            // The search box reaches projectionDistance below the feet and is then shifted by the
            // velocity, so it probes the ground where the entity is heading.
            bounds.BottomRight.Y += projectionDistance;
            bounds = bounds.ApplyVelocity(velocity);
            return ComputeStandingY(ref bounds);
        }

        protected void ApplyStandingY (Vector2 velocity) {
            ApplyStandingY(velocity, Game.MaxStandCorrection);
        }

        protected float? ComputeStandingY (Vector2 velocity) {
            return ComputeStandingY(velocity, Game.StandingSearchDistance);
        }

        protected void ApplyStandingY (Vector2 velocity, float maxCorrection) {
            ApplyStandingY(velocity, maxCorrection, Game.StandingSearchDistance);
        }

        protected void ApplyStandingY (Vector2 velocity, float maxCorrection, float standingSearchDistance) {
            var standingY = ComputeStandingY(velocity, standingSearchDistance);
            if (!standingY.HasValue)
                return;

            var y = standingY.Value;
            // Snaps only when the ground lies within maxCorrection, inclusive; a farther surface
            // leaves the entity where it is.
            if (Math.Abs(y - Position.Y) <= maxCorrection)
                ApplyMotion(new Vector2(0, y - Position.Y), true);

            if (float.IsNaN(Position.X) || float.IsNaN(Position.Y))
                throw new InvalidOperationException();
        }

        protected ICollidable FindObstructionAt (Vector2 position, bool ignoreRiding) {
            // This moves the shared collision polygon to the probe position as a side effect. The
            // result is the obstructing collidable, or null when the spot is free.
            _ObstructionChecker.objectShape = GetCollisionList(position)[0];
            _ObstructionChecker.IgnoreRiding = ignoreRiding;
            return RuntimeLevel.ObstructionTest(_ObstructionChecker, ObstructionFlags.All);
        }

        protected void RegionUpdate () {
            Bounds bounds = this.Bounds;

            _NewRegions.Clear();
            // Region diff. For example, with active regions {A, B} and overlapped regions {B, C}:
            // B stays, A gets OnEntityLeave and is removed, and C is added and gets OnEntityEnter.
            using (var e = this.RuntimeLevel.Regions.GetItemsFromBounds(bounds, true)) {
                while (e.MoveNext()) {
                    if (!(bounds.Intersects(e.Current.Bounds)))
                        continue;

                    var region = e.Current.Item;
                    _NewRegions[region] = true;
                }
            }

            RuntimeRegion activeRegion = null;
            using (var e = _ActiveRegions.GetEnumerator()) {
                while (e.GetNext(ref activeRegion)) {
                    // Removing a still-overlapped region from _NewRegions here means only regions
                    // that are truly new remain for the enter loop below.
                    if (!_NewRegions.Remove(activeRegion)) {
                        activeRegion.OnEntityLeave(this);
                        e.RemoveCurrent();
                    }
                }
            }

            foreach (var region in _NewRegions.Keys) {
                _ActiveRegions.Add(region);
                region.OnEntityEnter(this);
            }
        }

        protected void PostUpdate (float width) {
            _RidingFlag += 1;

            var standingBounds = this.GetStandingBounds();
            // The riding probe is a strip from the feet down by RidingSearchDistance.
            standingBounds.TopLeft.Y = standingBounds.BottomRight.Y;
            standingBounds.BottomRight.Y += Game.RidingSearchDistance;
            _RidingUpdateVisitor.EntityBounds = this.GetStandingBounds();
            _RidingUpdateVisitor.Bounds = standingBounds;
            _RidingUpdateVisitor.Reset(_Riding, _RidingFlag);
            RuntimeLevel.ObstructionTest(_RidingUpdateVisitor, ObstructionFlags.All);

            var oldFluid = _Fluid;
            _Fluid = _RidingUpdateVisitor.Fluid;
            // EnterFluid is raised only on a change from no fluid to a fluid that actually
            // overlaps the entity. Leaving a fluid or switching between fluids raises nothing
            // here.
            if (!ReferenceEquals(_Fluid, oldFluid)) {
                if ((_Fluid != null) && (oldFluid == null)) {
                    var entityBounds = _RidingUpdateVisitor.EntityBounds;
                    var waterBounds = _Fluid.GetWaterBounds();
                    var overlap = Bounds.FromIntersection(entityBounds, waterBounds);
                    if (overlap.HasValue) {
                        EventBus.Broadcast(this, "EnterFluid", _Fluid.Material.Name);
                        _Fluid.SpawnContactSpray(overlap.Value, 1.8f);
                    }
                }
            }

            foreach (var kvp in _RidingUpdateVisitor.Results) {
                // Ridden surfaces not stamped with this pass's flag were not found this pass and
                // are dropped.
                if (kvp.Value != _RidingFlag)
                    StopRiding(kvp.Key);
            }

            foreach (var newItem in _RidingUpdateVisitor.NewItems) {
                BeginRiding(newItem);
            }

            // When nothing is ridden, the fallback surface becomes StandingOn. A null fallback
            // clears it, but a fallback that will not obstruct this entity leaves the previous
            // StandingOn in place.
            if (_Riding.Count == 0) {
                if (ReferenceEquals(_RidingUpdateVisitor.FallbackSurface, null) ||
                    _RidingUpdateVisitor.FallbackSurface.ShouldObstruct(this)) {
                    _StandingOn = _RidingUpdateVisitor.FallbackSurface;
                }
            }

            if (_StandingOn != null)
                this._RidingOffset = this.Position - StandingOn.Anchor;

            RegionUpdate();
        }

        public virtual Vector2 ApplyMotion (Vector2 velocity) {
            return ApplyMotion(velocity, false);
        }

        public virtual Vector2 ApplyMotion (Vector2 velocity, bool standing) {
            bool unused = false;
            // Both ref arguments alias one throwaway local, so the obstruction flags are
            // discarded.
            return ApplyMotion(velocity, standing, ref unused, ref unused);
        }

        protected void ApplyMotionStep (Vector2 velocity, ref Vector2 resolvedVelocity) {
            // Zero motion skips the obstruction test and reports zero resolved motion.
            if (velocity.LengthSquared() <= 0) {
                resolvedVelocity = velocity;
                return;
            }

            _MotionResolver.objectShape = GetCollisionList()[0];
            _MotionResolver.objectVelocity = velocity;

            this.Velocity = velocity;
            RuntimeLevel.ObstructionTest(_MotionResolver, ObstructionFlags.All);
            // The resolver clips the velocity against obstructions; what is left is the motion
            // actually applied.
            resolvedVelocity = _MotionResolver.objectVelocity;
            this.SetPosition(Position + resolvedVelocity);
            // The riding offset moves by the same amount, so PreUpdate keeps this self-driven
            // motion and does not undo it.
            this._RidingOffset += resolvedVelocity;
        }

        /// <summary>
        /// If standing, the entity first snaps to the ground ahead, then moves on X, then on Y,
        /// then snaps to the ground again. Each snap needs a correction smaller than
        /// MaxStandCorrection. The obstruction flags are only OR-ed in, so callers can build them
        /// up across calls. The result is the real displacement.
        /// </summary>
        protected Vector2 ApplyMotion (Vector2 velocity, bool standing, ref bool obstructedX, ref bool obstructedY) {
            var initialPosition = this.Position;
            var initialVelocity = this.Velocity;
            Vector2 rv = Vector2.Zero, flatMovement = Vector2.Zero;

            velocity = velocity.Round(2);

            // Horizontal motion

            float? standingY;
            var velocity1 = new Vector2(velocity.X, 0);
            if (standing) {
                Velocity = velocity1;
                standingY = ComputeStandingY(velocity1);

                if (standingY.HasValue) {
                    velocity1 = new Vector2(0, standingY.Value - Position.Y);
                    if (Math.Abs(velocity1.Y) < Game.MaxStandCorrection) {
                        ApplyMotionStep(velocity1, ref rv);
                        flatMovement += rv;
                    }
                }
            }

            velocity1 = new Vector2(velocity.X, 0);
            ApplyMotionStep(velocity1, ref rv);

            // For example, asked to move 3 on X but stopped by a wall after 1 gives rv.X = 1, so
            // obstructedX is set.
            obstructedX |= Math.Abs(rv.X) < Math.Abs(velocity1.X);

            // Vertical motion

            velocity1 = new Vector2(0, velocity.Y);
            ApplyMotionStep(velocity1, ref rv);

            obstructedY |= Math.Abs(rv.Y) < Math.Abs(velocity1.Y);

            if (standing) {
                Velocity = Vector2.Zero;
                standingY = ComputeStandingY(Vector2.Zero);

                if (standingY.HasValue) {
                    velocity1 = new Vector2(0, standingY.Value - Position.Y);

                    if (Math.Abs(velocity1.Y) < Game.MaxStandCorrection)
                        ApplyMotionStep(velocity1, ref rv);
                }
            }

            if (float.IsNaN(Position.X) || float.IsNaN(Position.Y))
                throw new InvalidOperationException();

            AutoUpdateBounds();
            // ApplyMotionStep overwrote Velocity, so the value from before the call is restored.
            Velocity = initialVelocity;
            var result = Position - initialPosition;
            this._LastActualVelocity = result;
            return result;
        }

        protected virtual void OnAttackHitEntity (RuntimeEntity entity, Bounds impactArea) { }

        public virtual void Draw (DrawFlags flags) {
            if ((_AttackShape != null) && flags.Check(DrawFlags.DebugEntities)) {
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha))
                    _AttackShape.DrawOutline(batch, new DrawParams { Color = Color.Red });
            }
        }

        public virtual string Name {
            get {
                return null;
            }
        }

        public virtual void Destroy () {
            EventBus.Broadcast(this, "Destroyed", null);
            RuntimeLevel.RemoveObject(this);
        }

        /// <summary>
        /// Checks whether the bounding box could grow to the given height without obstructions.
        /// </summary>
        /// <param name="width">The new width of the bounding box.</param>
        /// <param name="height">The new height of the bounding box.</param>
        /// <returns>Whether or not the bounding box could be set without obstructions.</returns>
        protected bool CanSetBoundingBox(float width, float height) {
            var result = true;

            if (_CollisionList.Length < 1) {
                return result;
            }

            if ((_BoundW == width) && (_BoundH == height)) {
                return true;
            }

            // Only growth in height is probed: the shape is test-moved up by the extra height. For
            // example, going from height 20 to 32 probes 12 up, and if only 5 is free the result
            // is false. A change in width alone always passes.
            float y1 = -_BoundY1;
            if (y1 < height) {
                float headCorrection = height - y1;
                _MotionResolver.objectShape = GetCollisionList()[0];
                _MotionResolver.objectVelocity = new Vector2(0, -headCorrection);
                this.RuntimeLevel.ObstructionTest(_MotionResolver, ObstructionFlags.All);
                height = y1 - _MotionResolver.objectVelocity.Y;
                if (Math.Abs(_MotionResolver.objectVelocity.Y) < Math.Abs(headCorrection))
                    result = false;
            }

            return result;
        }

        public bool SetBoundingBox(float width, float height, bool checkHeight) {
            var result = true;

            // An entity with no polygons gets a four-vertex quad, filled in below.
            if (_CollisionList.Length < 1)
                _CollisionList = new DrawablePolygon[] { new DrawablePolygon(new Vector2[4]) };

            var dp = _CollisionList[0];
            if ((_BoundW == width) && (_BoundH == height)) {
                return true;
            }

            if (checkHeight) {
                float y1 = -_BoundY1;
                if (y1 < height) {
                    float headCorrection = height - y1;
                    _MotionResolver.objectShape = GetCollisionList()[0];
                    _MotionResolver.objectVelocity = new Vector2(0, -headCorrection);
                    this.RuntimeLevel.ObstructionTest(_MotionResolver, ObstructionFlags.All);
                    // The height is cut to what fits. For example, at current height 20 asking for
                    // 32 with only 5 free gives height 25, and the result is false.
                    height = y1 - _MotionResolver.objectVelocity.Y;
                    if (Math.Abs(_MotionResolver.objectVelocity.Y) < Math.Abs(headCorrection))
                        result = false;
                }
            }

            _BoundW = width;
            _BoundH = height;
            _BoundY1 = -height;
            // The box is centred on X and runs from the feet at 0 up to -height.
            dp.SetVertex(0, new Vector2(-width / 2, -height));
            dp.SetVertex(1, new Vector2(width / 2, -height));
            dp.SetVertex(2, new Vector2(width / 2, 0));
            dp.SetVertex(3, new Vector2(-width / 2, 0));

            _BoundsDirty = true;
            AutoUpdateBounds();
            return result;
        }

        bool IRideable.TryBeginRiding (IRider rider) {
            var rideable = rider as IRideable;
            // Refuses a rider that this entity is itself riding, which stops two entities riding
            // each other. A rider already present makes Add throw.
            if (rideable != null) {
                if (_Riding.ContainsKey(rideable))
                    return false;
            }

            _Riders.Add(rider, true);

            return true;
        }

        bool IRideable.TryStopRiding (IRider rider) {
            return _Riders.Remove(rider);
        }

        public ICollidable StandingOn {
            get {
                return _StandingOn;
            }
        }

        public SurfaceMaterial ActiveMaterial {
            get {
                var surface = StandingOn as IRuntimeGeometry;
                var result = SurfaceMaterials.Get(null);
                // Precedence: a fluid's material first, then the ground material when not
                // airborne, then Air when airborne, otherwise SurfaceMaterials.Get(null).
                if ((_Fluid != null) && (_Fluid.Material != null))
                    result = _Fluid.Material;
                else if (!Airborne && (surface != null) && (surface.Material != null))
                    result = surface.Material;
                else if (Airborne)
                    result = SurfaceMaterials.Air;

                return result;
            }
        }

        protected virtual bool Airborne {
            get {
                return false;
            }
        }

        internal bool IsRiding (IRideable rideable) {
            if (rideable == null)
                return false;

            return _Riding.ContainsKey(rideable);
        }

        internal bool IsBeingRiddenBy (IRider rider) {
            if (rider == null)
                return false;

            return _Riders.ContainsKey(rider);
        }

        public void BeginRiding (IRideable riding) {
            var ridden = riding as IRider;
            if (ridden != null) {
                // Mirror of TryBeginRiding: this entity will not ride something that is already
                // riding it.
                if (_Riders.ContainsKey(ridden))
                    return;
            }

            if (riding.TryBeginRiding(this)) {
                // Only the first surface ridden becomes StandingOn; later ones are tracked without
                // replacing it.
                if (_Riding.Count == 0)
                    _StandingOn = riding;

                _Riding.Add(riding, _RidingFlag);
            }
        }

        public void StopRiding (IRideable riding) {
            if (_Riding.Remove(riding)) {
                if (ReferenceEquals(_StandingOn, riding)) {
                    // When the standing surface is dropped, any remaining ridden surface takes its
                    // place; Dictionary key order decides which.
                    if (_Riding.Count > 0)
                        _StandingOn = _Riding.Keys.First();
                    else
                        _StandingOn = null;
                }

                riding.TryStopRiding(this);
            }
        }

        Vector2 Labyrinth.Framework.IAudioEmitter.Velocity {
            get {
                return this.Velocity;
            }
        }

        int Labyrinth.Framework.IAudioEmitter.Facing {
            get {
                return 0;
            }
        }

        public EventBus EventBus {
            get {
                return RuntimeLevel.EventBus;
            }
        }

        public string Race {
            get {
                return _Race;
            }
        }

        string IEventSource.CategoryName {
            get {
                return _Race;
            }
        }

        protected EventCategoryToken RaceToken {
            get {
                return EventBus.Categories[_Race];
            }
        }
    }
}

namespace Labyrinth.Render {
    public static class RenderExtensionMethods {
        /// <summary>
        /// Counts primitives from vertices. For example, 10 vertices give 8 triangles as a strip or
        /// fan, 3 as a list, 9 line-strip segments or 5 line-list lines. Any other primitive type
        /// throws.
        /// </summary>
        public static int ComputePrimitiveCount (this PrimitiveType primitiveType, int vertexCount) {
            switch (primitiveType) {
                case PrimitiveType.LineStrip:
                    return vertexCount - 1;
                case PrimitiveType.LineList:
                    return vertexCount / 2;
                case PrimitiveType.PointList:
                    return vertexCount;
                case PrimitiveType.TriangleFan:
                case PrimitiveType.TriangleStrip:
                    return vertexCount - 2;
                case PrimitiveType.TriangleList:
                    return vertexCount / 3;
                default:
                    throw new ArgumentException();
            }
        }
    }
}
