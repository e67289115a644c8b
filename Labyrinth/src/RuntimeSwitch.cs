/*
 * Shows a two-position lever switch whose boolean State flips each time an interaction ends,
 * setting the handle to one of two fixed angles. The switch has no collision or draw polygons. It
 * exists through its bounds, its interaction methods and the sprites Draw builds from back, front
 * and handle tiles, which are resolved at Initialize and again on tileset reload. Draw stacks the
 * static back and front pieces at Anchor. It then moves the origin to a pivot row in the back tile
 * so the handle rotates around it, and adds an outline glow in a separate batch.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using SpriteRenderBatch = Labyrinth.Render.BitmapBatch;
using SpriteRenderParams = Labyrinth.Render.BitmapDrawCall;

namespace Labyrinth {
    public class RuntimeSwitch : RuntimeGeometry<LevelSwitch>, IInteractable, Squared.Util.Event.IEventSource {
        /// <summary>
        /// OffAngle and OnAngle are degrees that GetAngle converts to radians; Width and Height
        /// size the box above Anchor used by BoundingBox and GetBounds.
        /// </summary>
        public static Constant<float> Width = 24,
            Height = 128,
            OffAngle = -31,
            OnAngle = 30;
        /// <summary>
        /// Vertical pixel in the back tile around which the lever rotates.
        /// </summary>
        public static Constant<float> HandleYOrigin = 110.0f + 0.5f,
            HandleYOffset = 2;

        public string Name { get; set; }
        public DrawablePolygon Plate, Lever;
        public Squared.Game.Polygon BoundingBox;
        /// <summary>
        /// When set, in degrees, it replaces the angle chosen by State.
        /// </summary>
        public float? LockAngle = null;
        bool _State;
        LabyrinthModel.TileInfo BackTile, FrontTile, HandleTile;

        public RuntimeSwitch (RuntimeLevel level, LevelSwitch swtch)
            : base(level, swtch) {
            // Bottom edge at y 0 and top at -Height, matching GetBounds relative to Anchor.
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
            // Switches have no collision or drawn polygons; they show up only through sprites and
            // bounds.
            _DrawList = new DrawablePolygon[0];
            _CollisionList = new DrawablePolygon[0];
        }

        public override void Initialize () {
            base.Initialize();
            // Re-resolves the tiles after a tileset reload; the direct call below fills them at
            // start.
            RuntimeLevel.EventBus.Subscribe(this.Game, "TilesetsReloaded", (e) => ResolveTiles());

            ResolveTiles();
        }

        /// <summary>
        /// Puts back, front or handle in place of {piece} in the level's tile name; Draw skips any
        /// piece left null.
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
        /// Any interactor may use the switch; no range check happens here.
        /// </summary>
        public bool CanInteract (Squared.Game.IHasBounds interactor) {
            return true;
        }

        /// <summary>
        /// A press alone changes nothing and no holder count is kept, so each EndInteract toggles
        /// on its own.
        /// </summary>
        public void BeginInteract (Squared.Game.IHasBounds interactor) {
        }

        /// <summary>
        /// Toggles on release, so one press and release flips the switch exactly once.
        /// </summary>
        public void EndInteract (Squared.Game.IHasBounds interactor) {
            // Goes through the State property, so it flips the same field that GetAngle reads.
            State = !State;
        }

        public string GetInteractLegend () {
            return "Legend_Switch";
        }

        [IsGameState]
        public bool State {
            get { return _State; }
            // Stores the value unchecked; nothing caches the angle, so the lever follows on the
            // next Draw.
            set {
                _State = value;
            }
        }

        /// <summary>
        /// Anchor is the bottom center: Anchor (100, 200) gives bounds from (88, 72) to (112, 200).
        /// </summary>
        protected override Squared.Game.Bounds GetBounds () {
            return new Squared.Game.Bounds(
                    new Vector2(Anchor.X - Width * 0.5f, Anchor.Y - Height),
                    new Vector2(Anchor.X + Width * 0.5f, Anchor.Y)
                );
        }

        /// <summary>
        /// LockAngle, in degrees, overrides the state-driven angle.
        /// </summary>
        protected float GetAngle () {
            if (LockAngle.HasValue) {
                return MathHelper.ToRadians(LockAngle.Value);
            } else {
                // False picks OffAngle (-31 degrees) and true picks OnAngle (30 degrees), so the
                // lever swings 61 degrees between positions.
                if (State == false)
                    return MathHelper.ToRadians(OffAngle.Value);
                else
                    return MathHelper.ToRadians(OnAngle.Value);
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

                // The glimmer batch is one layer above the sprite batch and receives only the
                // handle outline.
                using (var glimmerBatch = Game.BeginGlimmerBatch((int)(LevelGeometry.Layer + 1)))
                using (var batch = Game.BeginBitmapBatch(true, (int)LevelGeometry.Layer, BlendModes.AlphaPremultiplied)) {
                    // Front and back are added with this bottom-center origin and no rotation, so
                    // they stay upright.
                    drawCall.Position = Anchor;
                    drawCall.MultiplyColor = Color.White;
                    drawCall.ScaleF = 1f;
                    drawCall.Origin = new Vector2(0.5f, 1f);

                    var rotation = GetAngle();

                    if (FrontTile != null) {
                        drawCall.Texture = FrontTile.Texture;
                        drawCall.TextureRegion = FrontTile.Bounds;
                        // Sort keys order the layers within the batch: back 0, handle 1, front 2.
                        drawCall.SortKey = 2;
                        batch.Add(drawCall);
                    }

                    // The back plate stays still, drawn from the same origin as the front.
                    if (BackTile != null) {
                        drawCall.Texture = BackTile.Texture;
                        drawCall.TextureRegion = BackTile.Bounds;
                        drawCall.SortKey = 0;
                        batch.Add(drawCall);
                    }

                    // Moves the origin to the pivot row and shifts the position so the tile bottom
                    // stays at the anchor while rotation turns around the pivot. This origin and
                    // position carry over to the handle draw below.
                    var handleAnchor = HandleYOrigin.Value;
                    if (BackTile != null) {
                        // With a 128-pixel back tile and HandleYOrigin 110.5, the origin Y becomes
                        // 110.5 / 128 ≈ 0.863 and the position rises by 128 − 110.5 + 2 = 19.5
                        // pixels. The origin is normalized by the back tile's height, not the
                        // handle's. Without a back tile, the handle keeps the bottom-center origin
                        // at Anchor.
                        drawCall.Origin.Y = handleAnchor / BackTile.Height;
                        drawCall.Position = drawCall.Position -
                            new Vector2(0, BackTile.Height - handleAnchor + 2.0f);
                    }

                    if (HandleTile != null) {
                        drawCall.Texture = HandleTile.Texture;
                        drawCall.TextureRegion = HandleTile.Bounds;
                        drawCall.SortKey = 1;
                        // Only the handle and its outline get the rotation; front and back were
                        // already added.
                        drawCall.Rotation = rotation;
                        batch.Add(drawCall);

                        drawCall.Texture = HandleTile.OutlineTexture;
                        // The outline reuses the handle's position, origin and rotation, tinted
                        // blue with the edge-glow alpha and premultiplied.
                        drawCall.MultiplyColor = new Color(0.25f, 0.25f, 0.85f, Game.GetEdgeGlowAlpha(Bounds.Center)).Premultiply();
                        glimmerBatch.Add(drawCall);
                    }
                }
            }
        }

        /// <summary>
        /// Explicit implementation, so this category name is reachable only through IEventSource.
        /// </summary>
        string Squared.Util.Event.IEventSource.CategoryName {
            get {
                return "Switch";
            }
        }
    }
}
