/*
 * Runs a crank whose numeric State winds up while at least one interactor holds it and unwinds
 * otherwise. Each Update then wraps or clamps State to the level's MinValue..MaxValue range.
 * BeginInteract and EndInteract keep an interactor count that sets the winding direction and
 * starts or stops a looping winding sound. A limit hit in Update silences the sound and marks the
 * crank stopped. Draw turns State into a handle rotation through GetAngle and layers back, handle
 * and front sprites plus a handle outline glow. Tiles are looked up at Initialize and again
 * whenever the level's event bus reports a tileset reload.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Labyrinth.Framework;

using SpriteRenderBatch = Labyrinth.Render.BitmapBatch;
using SpriteRenderParams = Labyrinth.Render.BitmapDrawCall;

namespace Labyrinth {
    public class RuntimeCrank : RuntimeGeometry<LevelCrank>, IInteractable, Squared.Util.Event.IEventSource {
        /// <summary>
        /// Width and Height size the interaction box that rises from Anchor, centered horizontally,
        /// used by both BoundingBox and GetBounds.
        /// </summary>
        public static Constant<float> Width = 36.0f,
            Height = 128.0f;
        public string Name { get; set; }
        public DrawablePolygon Plate, Lever;
        public Squared.Game.Polygon BoundingBox;
        public float? LockAngle = null;
        /// <summary>
        /// Current winding value, nominally between MinValue and MaxValue; Update moves it each
        /// frame and GetAngle derives the handle angle from it.
        /// </summary>
        float _State;
        /// <summary>
        /// Number of interactors currently holding the crank; any positive count winds, zero or
        /// less unwinds.
        /// </summary>
        int _Turning;
        /// <summary>
        /// Set when Update clamps at a limit; it hides IsTurning until the next BeginInteract
        /// clears it.
        /// </summary>
        bool _StoppedTurning;
        protected LoopingCue _WindingCue;
        LabyrinthModel.TileInfo BackTile, FrontTile, HandleTile;

        public RuntimeCrank (RuntimeLevel level, LevelCrank crank)
            : base(level, crank) {
            // Local box with its bottom edge at y 0 and its top at -Height, so relative to Anchor
            // it covers the same area as GetBounds.
            BoundingBox = new Squared.Game.Polygon(new[] {
                new Vector2(
                    -Width / 2.0f, -Height
                ),
                new Vector2(
                    Width / 2.0f, -Height
                ),
                new Vector2(
                    Width / 2.0f, 0
                ),
                new Vector2(
                    -Width / 2.0f, 0
                )
            });
            // Empty draw and collision lists mean the crank blocks nothing and appears only
            // through the sprites built in Draw.
            _DrawList = new DrawablePolygon[0];
            _CollisionList = new DrawablePolygon[0];
            // The loop sound is owned here and released in Dispose.
            _WindingCue = new LoopingCue(Game.Audio, this, "Loops", "Crank Winding");
        }

        public override void Initialize () {
            base.Initialize();
            // The handler re-runs ResolveTiles so the three tile references follow a reloaded
            // tileset; the direct call below fills them before the first Draw.
            RuntimeLevel.EventBus.Subscribe(this.Game, "TilesetsReloaded", (e) => ResolveTiles());

            ResolveTiles();

            AllowWake = AllowSleep = true;
        }

        public override void Dispose () {
            _WindingCue.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Each lookup puts back, front or handle in place of {piece} in the level's tile name, so
        /// a name "crank_{piece}" yields "crank_handle" for the handle. Draw skips any piece whose
        /// field is null.
        /// </summary>
        protected void ResolveTiles () {
            var tileName = LevelGeometry.TileName;
            BackTile = Game.ResolveTile(tileName.Replace("{piece}", "back"));
            FrontTile = Game.ResolveTile(tileName.Replace("{piece}", "front"));
            HandleTile = Game.ResolveTile(tileName.Replace("{piece}", "handle"));
        }

        public new Game Game {
            get {
                return base.Game;
            }
        }

        /// <summary>
        /// Accepts every interactor; no distance or state check happens here.
        /// </summary>
        public bool CanInteract (Squared.Game.IHasBounds interactor) {
            return true;
        }

        /// <summary>
        /// _Turning counts current interactors; the sound plays while at least one holds the crank.
        /// </summary>
        public void BeginInteract (Squared.Game.IHasBounds interactor) {
            // A new interaction clears the stop caused by reaching a limit, so the crank reads as
            // turning again.
            _StoppedTurning = false;
            _Turning += 1;

            if (_Turning > 0)
                _WindingCue.Play();
        }

        public void EndInteract (Squared.Game.IHasBounds interactor) {
            // The sound stops only once the count falls to zero or below, so with two holders, one
            // releasing keeps it playing.
            _Turning -= 1;

            if (_Turning <= 0)
                _WindingCue.Stop();
        }

        /// <summary>
        /// True only while held and not stopped at a limit; unwinding after release never reports
        /// as turning.
        /// </summary>
        public bool IsTurning {
            get {
                return _Turning > 0 && !_StoppedTurning;
            }
        }

        public string GetInteractLegend () {
            return "Legend_Crank";
        }

        [IsGameState]
        public float State {
            get { return _State; }
            // The setter stores any value unchecked; the range is enforced only when the next
            // Update clamps or wraps it.
            set {
                _State = value;
            }
        }

        /// <summary>
        /// Anchor is the bottom center: with Anchor (100, 200) the bounds run from (82, 72) to
        /// (118, 200).
        /// </summary>
        protected override Squared.Game.Bounds GetBounds () {
            return new Squared.Game.Bounds(
                    new Vector2(Anchor.X - Width * 0.5f, Anchor.Y - Height),
                    new Vector2(Anchor.X + Width * 0.5f, Anchor.Y)
                );
        }

        protected float GetAngle () {
            // LockAngle is in degrees and replaces the state-driven angle entirely.
            if (LockAngle.HasValue) {
                return MathHelper.ToRadians(LockAngle.Value);
            } else {
                // For Min 0, Max 10 and State 2.5 the result is 0.25 × 2π = π/2, a quarter turn.
                float minValue = LevelGeometry.MinValue;
                float maxValue = LevelGeometry.MaxValue;

                // Maps State linearly to a full turn: MinValue gives 0, MaxValue gives 2π. Equal
                // Min and Max divide by zero.
                return ((_State - minValue) / (maxValue - minValue)) * (float)Math.PI * 2f;
            }
        }

        public override void Draw (DrawFlags flags, DrawParams options) {
            base.Draw(flags, options);

            if ((flags & DrawFlags.DebugGeometry) == DrawFlags.DebugGeometry) {
                using (var pb = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha))
                    Labyrinth.Render.Primitives.OutlinedQuad(pb, GetBounds(), Color.White);
            }

            if ((flags & DrawFlags.Geometry) == DrawFlags.Geometry) {
                var drawCall = new SpriteRenderParams();

                // Both batches stay open together; only the handle outline goes into the glimmer
                // batch, one layer above the sprites.
                using (var glimmerBatch = Game.BeginGlimmerBatch((int)(LevelGeometry.Layer + 1)))
                using (var batch = Game.BeginBitmapBatch(true, (int)LevelGeometry.Layer, BlendModes.AlphaPremultiplied)) {
                    // Back and front share this bottom-center origin at Anchor and are added
                    // before any rotation or handle origin is set.
                    drawCall.Position = Anchor;
                    drawCall.MultiplyColor = Color.White;
                    drawCall.ScaleF = 1f;
                    drawCall.Origin = new Vector2(0.5f, 1f);

                    var rotation = GetAngle();

                    if (BackTile != null) {
                        drawCall.Texture = BackTile.Texture;
                        drawCall.TextureRegion = BackTile.Bounds;
                        // Sort keys order the pieces within the batch: back 0, handle 1, front 2,
                        // so the front piece sits over the handle.
                        drawCall.SortKey = 0;
                        batch.Add(drawCall);
                    }

                    if (FrontTile != null) {
                        drawCall.Texture = FrontTile.Texture;
                        drawCall.TextureRegion = FrontTile.Bounds;
                        drawCall.SortKey = 2;
                        batch.Add(drawCall);
                    }

                    if (HandleTile != null) {
                        drawCall.Texture = HandleTile.Texture;
                        drawCall.TextureRegion = HandleTile.Bounds;
                        // The handle pivots at HandleAnchor, given in tile pixels and turned into
                        // a 0..1 origin; the position shift keeps the tile bottom on the anchor.
                        drawCall.Position.X -= 0.5f;
                        // With a 64-pixel-tall handle tile and HandleAnchor.Y 40, the position
                        // rises 24 pixels and the origin Y becomes 40 / 64 = 0.625.
                        drawCall.Position.Y -= (HandleTile.Height - LevelGeometry.HandleAnchor.Y);
                        drawCall.Origin = new Vector2(
                            LevelGeometry.HandleAnchor.X / HandleTile.Width,
                            LevelGeometry.HandleAnchor.Y / HandleTile.Height
                        );
                        drawCall.SortKey = 1;
                        drawCall.Rotation = rotation;
                        batch.Add(drawCall);

                        // The handle's glow is the handle tile's outline.
                        drawCall.Texture = HandleTile.OutlineTexture;
                        // The outline reuses the handle's position, origin and rotation so it
                        // lines up, tinted blue with the edge-glow alpha and premultiplied.
                        drawCall.MultiplyColor = new Color(0.25f, 0.25f, 0.85f, Game.GetEdgeGlowAlpha(Bounds.Center)).Premultiply();
                        glimmerBatch.Add(drawCall);
                    }
                }
            }
        }

        public override void Update () {
            base.Update();

            // Winds while held and unwinds otherwise, each Update, so speeds are per frame.
            if (_Turning > 0)
                _State += LevelGeometry.WindSpeed;
            else
                _State -= LevelGeometry.UnwindSpeed;

            // With WrapValue off, Min 0, Max 10 and WindSpeed 0.5, a held crank at 9.8 moves to
            // 10.3 and is clamped to 10, which stops the sound. Once released, it unwinds by
            // UnwindSpeed each frame until it is clamped at 0.
            float minValue = LevelGeometry.MinValue, maxValue = LevelGeometry.MaxValue;

            // Wrapping keeps State cycling in range and never stops the sound. Clamping at either
            // limit marks the crank stopped and silences it until the next BeginInteract.
            if (LevelGeometry.WrapValue)
                _State = Squared.Util.Arithmetic.Wrap(_State, minValue, maxValue);
            else {
                if ((_State) < minValue) {
                    _State = minValue;
                    _StoppedTurning = true;
                    _WindingCue.Stop();
                } else if (_State > maxValue) {
                    _State = maxValue;
                    _StoppedTurning = true;
                    _WindingCue.Stop();
                }
            }
        }

        /// <summary>
        /// Explicit implementation, so this category name is reachable only through the
        /// IEventSource interface.
        /// </summary>
        string Squared.Util.Event.IEventSource.CategoryName {
            get {
                return "Crank";
            }
        }
    }
}
