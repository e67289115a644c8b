/*
 * Runtime state for a piece of level geometry. Its position is the level anchor plus a mutable
 * Offset, and each Offset change tells the level that bounds moved. Geometry can be attached to
 * another named geometry and follows that object's anchor each Update. It re-subscribes when the
 * target raises "Recreated". ApplyMotion sweeps the first collision polygon through the level's
 * entities with RuntimeGeometryMotionResolver, pushing entities aside and recording how far each
 * one could not move. FindObstructions uses RuntimeGeometryObstructionChecker to list entities
 * overlapping the geometry. The class also supplies debug drawing and an audio emitter position
 * taken from its bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Game.Input;
using Squared.Task;
using Squared.Util;
using Squared.Util.Event;
using Labyrinth.Render;

namespace Labyrinth
{
    /// <summary>
    /// Collects the collidables whose polygons overlap the geometry's collision polygons.
    /// Obstructions is used as a set, so an entity hit by several polygons appears once.
    /// </summary>
    internal class RuntimeGeometryObstructionChecker : ICollisionVisitor {
        public IRuntimeGeometry Geometry;
        public Dictionary<ICollidable, bool> Obstructions = new Dictionary<ICollidable, bool>();

        private Bounds Bounds;
        private Polygon[] CollisionList;

        public ICollidable Obj;

        public RuntimeGeometryObstructionChecker (IRuntimeGeometry geometry) {
            Geometry = geometry;
        }

        /// <summary>
        /// Takes a snapshot of the geometry's bounds and polygons and clears earlier results. It
        /// must run before each test, because VisitPolygon reads only the snapshot.
        /// </summary>
        public void Reset () {
            Bounds = Geometry.Bounds;
            CollisionList = Geometry.GetCollisionList();
            Obstructions.Clear();
        }

        public CollisionState VisitCollidable (ICollidable obj) {
            // The geometry never counts as its own obstruction.
            if (obj == Geometry)
                return false;

            if (!obj.ShouldObstruct(Geometry))
                return new CollisionState(false, false);

            // Remembered so the polygon visits that follow are credited to this collidable.
            Obj = obj;
            return true;
        }

        public Bounds GetBounds () {
            return Bounds;
        }

        public CollisionState VisitPolygon (Polygon poly) {
            var hit = false;
            // One intersecting polygon is enough to mark a hit, so the scan stops at the first
            // match.
            foreach (var p in CollisionList) {
                if (Squared.Game.Geometry.DoPolygonsIntersect(p, poly)) {
                    hit = true;
                    break;
                }
            }

            if (hit) {
                Obstructions[Obj] = true;
            }
                
            return new CollisionState(hit, false);
        }
    }

    /// <summary>
    /// Sweeps objectShape by objectVelocity against each visited polygon. The query area is the
    /// shape's bounds stretched by the velocity.
    /// </summary>
    internal abstract class AbstractPolygonMotionResolver : ICollisionVisitor {
        public Polygon objectShape;
        public Vector2 objectVelocity;

        public abstract CollisionState VisitCollidable (ICollidable obj);

        public Bounds GetBounds () {
            var result = objectShape.Bounds.ApplyVelocity(objectVelocity);
            return result;
        }

        // Subclasses can use this to process collision checks without having to hack at objectVelocity.
        protected CollisionState _VisitPolygon (Polygon poly, Vector2 inputVelocity, out Vector2 resultVelocity) {
            // There are three outcomes. With no contact the velocity passes through unchanged and
            // the result is False. If contact can be avoided, the shortened ResultVelocity is
            // returned with True. If the shape would still intersect, velocity becomes zero and
            // the result is Early.
            var resolved = Geometry.ResolvePolygonMotion(objectShape, poly, inputVelocity);

            if (resolved.WouldHaveIntersected) {
                if (resolved.WillBeIntersecting) {
                    resultVelocity = new Vector2(0, 0);
                    return CollisionState.Early;
                } else {
                    resultVelocity = resolved.ResultVelocity;
                    return CollisionState.True;
                }
            }

            resultVelocity = inputVelocity;
            return CollisionState.False;
        }

        public virtual CollisionState VisitPolygon (Polygon poly) {
            // Input and output are the same field, so each polygon visited cuts the velocity left
            // by the ones before.
            return _VisitPolygon(poly, this.objectVelocity, out this.objectVelocity);
        }
    }

    /// <summary>
    /// Moves geometry through entities. Instead of simply stopping, it pushes each RuntimeEntity
    /// along the motion and records a crush when the entity cannot give way.
    /// </summary>
    internal class RuntimeGeometryMotionResolver : AbstractPolygonMotionResolver {
        public struct CrushedEntity {
            public RuntimeEntity Entity;
            public float CrushDistance;
        }

        public IRuntimeGeometry Geometry;
        public RuntimeEntity Entity;
        public List<CrushedEntity> CrushedEntities = new List<CrushedEntity>();

        public RuntimeGeometryMotionResolver (IRuntimeGeometry geometry) {
            Geometry = geometry;
        }

        public void Reset () {
            CrushedEntities.Clear();
        }

        public override CollisionState VisitCollidable (ICollidable obj) {
            if (obj == Geometry)
                return false;

            if (!obj.ShouldObstruct(Geometry))
                return new CollisionState(false, false);

            // A stationary geometry has nothing to resolve.
            if (this.objectVelocity.LengthSquared() <= 0)
                return new CollisionState(true, true);

            // Null for collidables that are not RuntimeEntity, and VisitPolygon then falls back to
            // plain blocking.
            Entity = obj as RuntimeEntity;
            return true;
        }

        public override CollisionState VisitPolygon (Polygon poly) {
            if (Entity == null)
                return _VisitPolygon(poly, this.objectVelocity, out this.objectVelocity);

            Vector2 resultVelocity;
            var result = _VisitPolygon(poly, this.objectVelocity, out resultVelocity);
            // movedBy is how much the collision shortened the move, which is how far the entity
            // must be pushed. It is 0 when this polygon does not block.
            var movedBy = this.objectVelocity.Length() - resultVelocity.Length();
            var velocity = Vector2.Normalize(this.objectVelocity) * movedBy;

            var applyResult = Entity.ApplyMotion(velocity);
            var applyDistance = applyResult.Length();
            // Example: velocity (0,10) is cut to (0,4), so movedBy is 6 and the entity is pushed
            // (0,6). If the entity moves only 2, crushDistance is 4 and the geometry keeps 10 − 4
            // = 6. If the entity moves the full 6, there is no crush and objectVelocity stays at
            // full length.
            var crushDistance = movedBy - applyDistance;

            if (crushDistance > 0) {
                CrushedEntities.Add(new CrushedEntity {
                    Entity = Entity,
                    CrushDistance = crushDistance
                });

                // When the crush uses up the whole move, the geometry stops and the visit reports
                // an early result.
                var newDistance = Math.Max(this.objectVelocity.Length() - crushDistance, 0);
                if (newDistance <= 0) {
                    this.objectVelocity.X = this.objectVelocity.Y = 0;
                    return new CollisionState(true, true);
                } else {
                    this.objectVelocity = Vector2.Normalize(this.objectVelocity) * newDistance;
                }
            }

            return new CollisionState(result.Value, false);
        }
    }

    /// <summary>
    /// Base for runtime geometry built from level geometry T. Subclasses supply bounds and fill
    /// _CollisionList and _DrawList.
    /// </summary>
    public abstract class RuntimeGeometry<T> : IRuntimeGeometry, INamedObject, Labyrinth.Framework.IAudioEmitter, IDisposable where T : ILevelGeometry {
        protected RuntimeLevel _RuntimeLevel;
        protected T            _LevelGeometry;
        protected IRuntimeGeometry _AttachedTo = null;
        protected SurfaceMaterial _Material;
        internal RuntimeGeometryObstructionChecker _ObstructionChecker;
        internal RuntimeGeometryMotionResolver _MotionResolver;

        public RuntimeGeometry (RuntimeLevel level, T levelGeometry) {
            _RuntimeLevel = level;
            _LevelGeometry = levelGeometry;
            _Material = SurfaceMaterials.Get(levelGeometry.MaterialName);
            // Defaults: solid, no race filter, wake not allowed and sleep allowed.
            // ResolveAttachment forces both flags on for attached geometry.
            this.Solid = true;
            this.RaceFilter = null;
            this.AllowWake = false;
            this.AllowSleep = true;
        }

        protected abstract Bounds GetBounds ();

        /// <summary>
        /// Null here means no standing surface. Subclasses can override this.
        /// </summary>
        public virtual float? ComputeStandingY (float x1, float x2, float y) {
            return null;
        }

        public bool Solid { get; set; }
        public string RaceFilter { get; set; }
        public bool AllowWake { get; set; }
        public bool AllowSleep { get; set; }

        public virtual bool ShouldObstruct (ICollidable obj) {
            if (!Solid)
                return false;

            // With a filter set, only event sources whose CategoryName equals it are obstructed.
            // Every other object passes through.
            if (RaceFilter != null) {
                var ees = obj as IEventSource;

                if (ees == null)
                    return false;

                if (ees.CategoryName != RaceFilter)
                    return false;

                return true;
            }

            return true;
        }

        /// <summary>
        /// Both lists start as the shared NullCollisionList until a subclass replaces them.
        /// </summary>
        protected DrawablePolygon[] _CollisionList = Labyrinth.Game.NullCollisionList;
        protected DrawablePolygon[] _DrawList      = Labyrinth.Game.NullCollisionList;
        protected Vector2          _Offset         = new Vector2(
            0f, 0f
        );

        public virtual DrawablePolygon[] GetCollisionList () {
            var anchor = this.Anchor;
            // The polygons are stored once and moved to the current Anchor on each call. Callers
            // get the same array back, positioned by the latest call.
            for (int i = this._CollisionList.Length, j = 0; j < i; j++) {
                this._CollisionList[j].Position = anchor;
            }

            return this._CollisionList;
        }

        public virtual DrawablePolygon[] GetDrawList () {
            var anchor = this.Anchor;
            for (int i = this._DrawList.Length, j = 0; j < i; j++) {
                this._DrawList[j].Position = anchor;
            }

            return this._DrawList;
        }

        /// <summary>
        /// Compiles every public field of the level geometry that holds an IGameExpression, then
        /// resolves the attachment. A null LevelGeometry throws.
        /// </summary>
        public virtual void Initialize () {
            if (LevelGeometry == null)
                throw new NullReferenceException();

            var compiler = Game.ExpressionCompiler;

            var fields = LevelGeometry.GetType().GetFields();
            foreach (var field in fields) {
                var gameExpression = field.GetValue(LevelGeometry) as IGameExpression;
                if (gameExpression != null)
                    gameExpression.Compile(compiler);
            }

            ResolveAttachment();

            if (_AttachedTo != null) {
                // Dispose removes this subscription, so each Initialize needs a matching Dispose.
                RuntimeLevel.EventBus.Subscribe(_AttachedTo, "Recreated", OnAttachmentRecreated);
                this.Offset = _AttachedTo.Anchor;
            }
        }

        public virtual void Dispose () {
            if (_AttachedTo != null) {
                RuntimeLevel.EventBus.Unsubscribe(_AttachedTo, "Recreated", OnAttachmentRecreated);
            }
        }

        protected void OnAttachmentRecreated (EventInfo e) {
            var old = this._AttachedTo;
            // The event argument is the replacement geometry. The subscription moves from the old
            // object to it, and the position snaps to it at once.
            var replacement = (IRuntimeGeometry)e.Arguments;

            RuntimeLevel.EventBus.Unsubscribe(old, "Recreated", OnAttachmentRecreated);
            this._AttachedTo = replacement;
            RuntimeLevel.EventBus.Subscribe(replacement, "Recreated", OnAttachmentRecreated);

            UpdateAttachment();
        }

        protected void ResolveAttachment () {
            string attachTo = this.LevelGeometry.AttachTo;

            // A blank AttachTo leaves the attachment as it was. An unknown name clears it. A named
            // object that is not ILevelGeometry also leaves it unchanged.
            if (attachTo != null && attachTo.Trim().Length > 0) {
                object result;

                if (RuntimeLevel.Level.GetObjectByName(attachTo, out result)) {
                    var ilg = result as ILevelGeometry;
                    if (ilg != null)
                        this._AttachedTo = ilg.GetRuntimeGeometry(this.RuntimeLevel);
                } else {
                    _AttachedTo = null;
                }
            }

            // "|=" only turns the flags on and never clears them.
            this.AllowSleep |= (_AttachedTo != null);
            this.AllowWake  |= (_AttachedTo != null);
        }

        public Vector2 ApplyMotion (Vector2 velocity) {
            return ApplyMotion(velocity, null);
        }

        /// <summary>
        /// Does nothing without collision polygons. Otherwise it calls the handler once for each
        /// distinct entity overlapping the geometry's polygons.
        /// </summary>
        protected void FindObstructions (Action<ICollidable> obstructionHandler) {
            if (this._CollisionList.Length == 0)
                return;

            if (this._ObstructionChecker == null)
                this._ObstructionChecker = new RuntimeGeometryObstructionChecker(this);

            this._ObstructionChecker.Reset();
            RuntimeLevel.ObstructionTest(_ObstructionChecker, ObstructionFlags.Entities);

            foreach (var obstruction in _ObstructionChecker.Obstructions.Keys)
                obstructionHandler(obstruction);
        }

        /// <summary>
        /// Moves by velocity reduced by collisions with entities and returns the velocity actually
        /// applied. Only the first collision polygon is swept.
        /// </summary>
        protected Vector2 ApplyMotion (Vector2 velocity, Action<RuntimeEntity, float> entityCrushHandler) {
            if (this._CollisionList.Length != 0) {
                if (this._MotionResolver == null)
                    this._MotionResolver = new RuntimeGeometryMotionResolver(this);

                this._MotionResolver.objectShape = GetCollisionList()[0];
                this._MotionResolver.objectVelocity = velocity;
                // Clears crush records from the previous move. The shape and velocity are set just
                // above.
                this._MotionResolver.Reset();

                RuntimeLevel.ObstructionTest(_MotionResolver, ObstructionFlags.Entities);

                var applyVelocity = this._MotionResolver.objectVelocity;

                // The Offset setter notifies the level that bounds changed.
                this.Offset += applyVelocity;

                if (entityCrushHandler != null) {
                    foreach (var entity in _MotionResolver.CrushedEntities)
                        entityCrushHandler(entity.Entity, entity.CrushDistance);
                }

                return applyVelocity;
            } else {
                // Geometry without collision polygons moves freely.
                this.Offset += velocity;

                return velocity;
            }
        }

        // Invoked by platform chases their target object.
        protected void UpdateAttachment () {
            if (this._AttachedTo != null) {
                // Anchor is the level anchor plus Offset, so attached geometry sits at its own
                // anchor shifted by the target's anchor. Example: own anchor (10,0) and target
                // anchor (100,50) give Anchor (110,50).
                this.Offset = this._AttachedTo.Anchor;
                this.RuntimeLevel.ObjectBoundsChanged(this);
            }
        }

        public virtual void Update () {
            UpdateAttachment();
        }

        public virtual void Draw (DrawFlags flags, DrawParams options) {
            // Debug view: each polygon is filled at half opacity and outlined in its own colour.
            // The selection pass draws one layer higher and outlines with the given options.
            if (flags.Check(DrawFlags.DebugGeometry)) {
                using (var primitives = this.Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha)) {
                    var drawList = GetDrawList();
                    for (int i = drawList.Length, j = 0; j < i; j++) {
                        drawList[j].Draw(primitives, options.MultiplyOpacity(0.5f));
                        drawList[j].DrawOutline(primitives, new DrawParams {
                            Color = drawList[j].Color,
                            Opacity = options.Opacity
                        });
                    }
                }
            }

            if (flags.Check(DrawFlags.Selected)) {
                using (var primitives = this.Game.BeginPrimitiveBatch(true, DrawLayers.Debug + 1, BlendModes.Alpha)) {
                    var drawList = GetDrawList();
                    for (int i = drawList.Length, j = 0; j < i; j++) {
                        drawList[j].Draw(primitives, options.MultiplyOpacity(0.5f));
                        drawList[j].DrawOutline(primitives, options);
                    }
                }
            }
        }

        public Game Game {
            get {
                return _RuntimeLevel.Game;
            }
        }

        public RuntimeLevel RuntimeLevel {
            get {
                return _RuntimeLevel;
            }
        }

        ILevelGeometry IRuntimeGeometry.LevelGeometry {
            get {
                return _LevelGeometry;
            }
        }

        public SurfaceMaterial Material {
            get {
                return _Material;
            }
        }

        public T LevelGeometry {
            get {
                return _LevelGeometry;
            }
        }

        public Vector2 Offset {
            get {
                return _Offset;
            }
            set {
                _Offset = value;
                _RuntimeLevel.ObjectBoundsChanged(this);
            }
        }

        public Vector2 Anchor {
            get {
                return _LevelGeometry.Anchor + Offset;
            }
            set {
                // The inverse of the getter: it sets Offset so that Anchor equals the given value.
                Offset = value - _LevelGeometry.Anchor;
            }
        }

        public Bounds Bounds {
            get {
                return GetBounds();
            }
        }

        string INamedObject.Name {
            get {
                return this._LevelGeometry.Name;
            }
        }

        public EventBus EventBus {
            get {
                return this.RuntimeLevel.EventBus;
            }
        }

        Vector2 Labyrinth.Framework.IAudioEmitter.Position {
            get {
                var bounds = GetBounds();
                // The sound position is derived from the current bounds. The velocity and facing
                // below are fixed at zero.
                return Labyrinth.Framework.BoundsEmitter.ComputePosition(Game.Audio, ref bounds);
            }
        }

        Vector2 Labyrinth.Framework.IAudioEmitter.Velocity {
            get {
                return Vector2.Zero;
            }
        }

        int Labyrinth.Framework.IAudioEmitter.Facing {
            get {
                return 0;
            }
        }
    }
}
