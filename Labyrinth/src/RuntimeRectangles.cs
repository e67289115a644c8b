/*
 * Runtime geometry for axis-aligned rectangles spanning Anchor to Anchor+Size. The generic base
 * builds one quad for drawing and collision and derives bounds from Anchor and Size. It reports
 * Anchor.Y as the standing height for any horizontally overlapping span. The cling plate adds a
 * tile sprite with a glowing outline and resolves its tile again when tilesets reload. The one-way
 * rectangle blocks entities by their velocity direction against a passable axis it re-evaluates
 * each update, draws an arrow for that axis, and emits sparks when the axis changes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using SpriteRenderBatch = Labyrinth.Render.BitmapBatch;
using SpriteRenderParams = Labyrinth.Render.BitmapDrawCall;

namespace Labyrinth {
    /// <summary>
    /// Represents a basic piece of collidable geometry.
    /// </summary>
    public class BasicRuntimeRectangle<T> : RuntimeGeometry<T> where T : LevelRectangle {
        public BasicRuntimeRectangle (RuntimeLevel level, T rect) 
            : base(level, rect) {

            var polygon = GeneratePolygon(rect);
            // Drawing and collision share this array. A subclass can replace _DrawList, as the
            // one-way rectangle does, while collision keeps the quad.
            _CollisionList = _DrawList = new[] {
                polygon
            };
        }

        protected virtual DrawablePolygon GeneratePolygon (T rect) {
            var bounds = new Squared.Game.Bounds(Vector2.Zero, rect.Size);
            return new DrawablePolygon(new[] {
                bounds.TopLeft,
                bounds.TopRight,
                bounds.BottomRight,
                bounds.BottomLeft
            });
        }

        public override float? ComputeStandingY (float x1, float x2, float y) {
            // Min and max keep the overlap test valid when Size.X is negative. A span that only
            // touches an edge counts as no overlap.
            var xMin = Math.Min(this.Anchor.X, this.Anchor.X + LevelGeometry.Size.X);
            var xMax = Math.Max(this.Anchor.X, this.Anchor.X + LevelGeometry.Size.X);

            if (x2 <= xMin)
                return null;
            else if (x1 >= xMax)
                return null;

            return Anchor.Y;
        }

        protected override Squared.Game.Bounds GetBounds () {
            return new Squared.Game.Bounds(Anchor, Anchor + LevelGeometry.Size);
        }
    }

    public class RuntimeRectangle : BasicRuntimeRectangle<LevelRectangle> {
        public RuntimeRectangle (RuntimeLevel level, LevelRectangle rect)
            : base(level, rect) {
        }
    }

    public class RuntimeClingPlate : BasicRuntimeRectangle<LevelClingPlate>, IClingable {
        public LabyrinthModel.TileInfo Tile;

        public RuntimeClingPlate (RuntimeLevel level, LevelClingPlate plate)
            : base(level, plate) {
        }

        public override void Initialize () {
            base.Initialize();

            // Re-resolving on reload keeps Tile current. The direct call below covers the state
            // before any reload.
            RuntimeLevel.EventBus.Subscribe(this.Game, "TilesetsReloaded", (e) => ResolveTile());

            ResolveTile();
        }

        protected void ResolveTile () {
            Tile = Game.ResolveTile(LevelGeometry.TileName);
        }

        public bool Clingable {
            get {
                return true;
            }
        }

        public override void Draw (DrawFlags flags, DrawParams options) {
            base.Draw(flags, options);

            if ((flags & DrawFlags.Geometry) == DrawFlags.Geometry) {
                if (Tile != null) {
                    var position = Bounds.Center;
                    var drawCall = new SpriteRenderParams(
                        Tile.Texture,
                        position,
                        Tile.Bounds,
                        Color.White,
                        Vector2.One,
                        new Vector2(0.5f, 0.5f)
                    );

                    using (var batch = Game.BeginBitmapBatch(true, (int)LevelGeometry.Layer, BlendModes.AlphaPremultiplied))
                        batch.Add(drawCall);

                    // The outline pass keeps the first call's position, source bounds and origin.
                    // It swaps in the outline texture and a green tint whose alpha is the edge
                    // glow at the plate center times 0.85, and it draws one layer higher.
                    drawCall.SortKey = 1;
                    drawCall.Texture = Tile.OutlineTexture;
                    drawCall.MultiplyColor = new Color(0.25f, 0.85f, 0.25f, Game.GetEdgeGlowAlpha(Bounds.Center) * 0.85f).Premultiply();

                    using (var glimmerBatch = Game.BeginGlimmerBatch((int)(LevelGeometry.Layer + 1)))
                        glimmerBatch.Add(drawCall);
                }
            }
        }
    }

    public class RuntimeOneWayRectangle : BasicRuntimeRectangle<LevelOneWayRectangle> {
        /// <summary>
        /// Axis as of the last Initialize or Update; ShouldObstruct and the arrow both read it.
        /// </summary>
        Vector2 _LastPassableAxis;
        DrawablePolygon _Arrow;
        int _SparkFrames;

        public RuntimeOneWayRectangle (RuntimeLevel level, LevelOneWayRectangle rect)
            : base(level, rect) {

            _Arrow = new DrawablePolygon(new Vector2[3]);
            _Arrow.Color = new Color(LevelGeometry.Inverse ? Color.Red : Color.Green, 0.75f);

            // The arrow is drawn but never collided with.
            _DrawList = new[] {
                _DrawList[0],
                _Arrow
            };
        }

        /// <summary>
        /// Only RuntimeEntity objects can be blocked. Normally an entity is blocked when its
        /// velocity points against or across the axis (dot &lt;= 0); Inverse instead blocks motion
        /// along it. Example: axis (1,0) with velocity (-3,0) gives dot -1, so it is blocked unless
        /// Inverse is set.
        /// </summary>
        public override bool ShouldObstruct (ICollidable obj) {
            if (obj is RuntimeEntity) {
                var re = (RuntimeEntity)obj;
                var velocity = re.Velocity;
                var dot = Vector2.Dot(_LastPassableAxis, Vector2.Normalize(velocity));

                if (LevelGeometry.Inverse)
                    return dot > 0;
                else
                    return dot <= 0;
            }

            return false;
        }

        /// <summary>
        /// Builds a triangle centered on the rectangle and pointing along the axis. Example: axis
        /// (1,0) puts the tip at center+(6,0) and the base corners at center+(-6,-12) and
        /// center+(-6,12).
        /// </summary>
        void UpdateArrow () {
            var length = 12f;
            var center = LevelGeometry.Size * 0.5f;

            _Arrow.SetVertex(
                0, center + 
                new Vector2(
                    -_LastPassableAxis.Y * length,
                    -_LastPassableAxis.X * length
                ) - 
                _LastPassableAxis * length / 2
            );
            _Arrow.SetVertex(
                1, center +
                _LastPassableAxis *
                length / 2
            );
            _Arrow.SetVertex(
                2, center + 
                new Vector2(
                    _LastPassableAxis.Y * length,
                    _LastPassableAxis.X * length
                ) -
                _LastPassableAxis * length / 2
            );
        }

        public override void Initialize () {
            base.Initialize();

            // Seeding the cache means the first Update neither sparks nor moves the camera unless
            // the axis differs.
            _LastPassableAxis = LevelGeometry.PassableAxis.Evaluate(Game);
            UpdateArrow();
            AllowWake = AllowSleep = true;
        }

        public override void Update () {
            base.Update();

            var passableAxis = LevelGeometry.PassableAxis.Evaluate(Game);

            if (passableAxis != _LastPassableAxis) {
                // Leaving a zero axis only redraws the arrow.
                if (_LastPassableAxis.Length() > 0) {
                    if (LevelGeometry.AttractCamera)
                        Game.CameraLookAt(Anchor + (LevelGeometry.Size * 0.5f), 3);

                    // The counter adds rather than resets, so two changes in a row give ten frames
                    // of sparks.
                    _SparkFrames += 5;
                }

                _LastPassableAxis = passableAxis;
                UpdateArrow();
            }

            if (_SparkFrames > 0) {
                Game.SpawnSparks(_DrawList[0]);
                _SparkFrames -= 1;
            }
        }
    }
}
