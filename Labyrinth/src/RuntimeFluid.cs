/*
 * Runs one fluid rectangle in a level: an optional Depth trims its top, a flow region tracks the
 * entities in the water, looping cues play for the current and for side falls, and drawing builds
 * a textured surface strip plus falling columns. Initialize must run before Depth is set, because
 * the setter resizes _FlowRegion, which Initialize creates. Each Update pushes the entities inside
 * along a horizontal current and, for each side fall, either sprays particles at the landing point
 * or just sizes that fall's sound emitter. Falls are traced downward through the level's
 * obstruction test with the shared _Resolver, both when drawing and when spraying. MaterialBuilder
 * keeps one material per texture and empties that cache when tilesets reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Squared.Util;
using Squared.Game;
using Squared.Util.Event;
using Labyrinth.Render;
using Labyrinth.Framework;
using System.Xml.Serialization;
namespace Labyrinth {
    public class RuntimeFluid : BasicRuntimeRectangle<LevelFluid>, IAudioEmitter {
        /// <summary>
        /// Fall length used when the fluid sets no MaxFallDistance; it both extends GetBounds
        /// downward and limits each fall trace.
        /// </summary>
        public static Constant<float> MaxFlowHeight = 2048;
        /// <summary>
        /// Horizontal spacing of surface strip samples; also the wavelength divisor for the sway
        /// and the margin kept past the clipped bounds.
        /// </summary>
        public static Constant<float> SurfaceRenderStep = 32.0f;
        /// <summary>
        /// Divides the fall length, measured in tile widths, to give the U span of the fall quad,
        /// so a larger value stretches the texture along the column.
        /// </summary>
        public static Constant<float> FallSpeed = 2.75f;
        public static Color DefaultColor = new Color(4, 46, 20, 127);

        /// <summary>
        /// HorizontalFlowCue uses this fluid itself as its emitter; the two fall cues follow
        /// BoundsEmitters whose bounds Update refreshes while falling.
        /// </summary>
        protected readonly LoopingCue HorizontalFlowCue, LeftFlowCue, RightFlowCue;
        protected readonly BoundsEmitter LeftFlowEmitter, RightFlowEmitter;
        /// <summary>
        /// Created in Initialize from the water bounds and resized by the Depth setter.
        /// </summary>
        protected RuntimeRegion _FlowRegion;

        public LabyrinthModel.TileInfo Tile;
        
        private FluidMaterial _FluidMaterial;
        /// <summary>
        /// Null means the water fills the whole rectangle height.
        /// </summary>
        protected float? _Depth = null;
        /// <summary>
        /// Keyed by reference identity and filled from the flow region's Enter and Leave events;
        /// Dictionary.Add throws if an entity enters twice without leaving in between.
        /// </summary>
        protected Dictionary<RuntimeEntity, bool> _EntitiesInside = new Dictionary<RuntimeEntity, bool>(new ReferenceComparer<RuntimeEntity>());

        public Color Color = DefaultColor;

        /// <summary>
        /// Shared by DrawFlowingWater and SpawnFlowParticles; each use sets Fluid, start and end
        /// and calls Reset before testing.
        /// </summary>
        private FluidMotionResolver _Resolver = new FluidMotionResolver();

        /// <summary>
        /// Static cache of materials per texture, subscribed to tileset reloads on the first Get.
        /// </summary>
        public static class MaterialBuilder {
            private static EventSubscription _ReloadMaterials;

            static Dictionary<Texture2D, Material> _MaterialCache = new Dictionary<Texture2D, Material>();

            public static Material Get (Game game, Texture2D texture) {
                // A subscription with no EventBus has not been made yet, so the first call
                // subscribes.
                if (_ReloadMaterials.EventBus == null)
                    Subscribe(game);

                Material result = null;
                // On a cache miss the material is built once and kept for later calls with the
                // same texture.
                if (!_MaterialCache.TryGetValue(texture, out result)) {
                    result = CreateMaterial(game, texture);
                    _MaterialCache[texture] = result;
                }

                return result;
            }

            private static void Subscribe (Game game) {
                _ReloadMaterials = game.EventBus.Subscribe(game, "TilesetsReloaded", RebuildMaterialCache);
            }

            /// <summary>
            /// Wraps the premultiplied-alpha textured geometry material with setup and cleanup
            /// actions; the texture is captured by the setup lambda.
            /// </summary>
            private static DelegateMaterial CreateMaterial (Game game, Texture2D texture) {
                var result = new DelegateMaterial(
                    game.Materials.TexturedGeometry[BlendModes.AlphaPremultiplied],
                    new Action<DeviceManager>[] { (dm) => SetupRenderState(dm, texture) }, 
                    new Action<DeviceManager>[] { CleanupRenderState }
                );

                return result;
            }

            /// <summary>
            /// Disposes every cached material and clears the cache, so the next Get builds new ones
            /// against the reloaded textures.
            /// </summary>
            private static void RebuildMaterialCache (EventInfo e) {
                foreach (var material in _MaterialCache.Values)
                    material.Dispose();

                _MaterialCache.Clear();
            }

            private static void CleanupRenderState (DeviceManager deviceManager) {
                var rs = deviceManager.Device.RenderState;
                rs.StencilEnable = false;
            }

            /// <summary>
            /// The stencil passes only where it still equals 0 and then increments, so each pixel
            /// takes one fluid triangle; overlapping strip, fan and arc triangles do not blend the
            /// translucent water twice.
            /// </summary>
            private static void SetupRenderState (DeviceManager deviceManager, Texture2D texture) {
                var rs = deviceManager.Device.RenderState;
                rs.StencilEnable = true;
                rs.StencilPass = StencilOperation.Increment;
                rs.StencilFunction = CompareFunction.Equal;
                rs.ReferenceStencil = 0;

                // U wraps so the scrolling flow repeats across the surface; V clamps so the top
                // and bottom texture edges do not bleed.
                var ss = deviceManager.Device.SamplerStates[0];
                ss.AddressU = TextureAddressMode.Wrap;
                ss.AddressV = TextureAddressMode.Clamp;

                deviceManager.CurrentParameters["BasicTexture"].SetValue(texture);
                // Pushes the texture parameter and render states to the device before drawing.
                deviceManager.CommitChanges();
            }
        }

        public RuntimeFluid (
            RuntimeLevel level, 
            LevelFluid fluid
        )
          : base (level, fluid) {

            // Null when the base material is not a FluidMaterial, and then Update applies no
            // current forces.
            _FluidMaterial = base.Material as FluidMaterial;

            var audio = level.Game.Audio;
            HorizontalFlowCue = new LoopingCue(audio, this, "Loops", "Water Flow");
            LeftFlowEmitter = new BoundsEmitter(audio);
            LeftFlowCue = new LoopingCue(audio, LeftFlowEmitter, "Loops", "Water Fall");
            RightFlowEmitter = new BoundsEmitter(audio);
            RightFlowCue = new LoopingCue(audio, RightFlowEmitter, "Loops", "Water Fall");
        }

        /// <summary>
        /// Disposes only the three looping cues.
        /// </summary>
        public override void Dispose () {
            LeftFlowCue.Dispose();
            RightFlowCue.Dispose();
            HorizontalFlowCue.Dispose();
        }

        /// <summary>
        /// Keeps the base rectangle but moves its top down to bottom minus depth; for Y 100..300
        /// and Depth 50 the top becomes 250, and with no Depth the full 200 is kept.
        /// </summary>
        public Bounds GetWaterBounds () {
            var bounds = base.GetBounds();
            var depth = Depth.GetValueOrDefault(bounds.BottomRight.Y - bounds.TopLeft.Y);
            bounds.TopLeft.Y = bounds.BottomRight.Y - depth;
            return bounds;
        }

        public FluidMaterial Material {
            get {
                return _FluidMaterial;
            }
        }

        /// <summary>
        /// For side falls the bounds widen by the depth on each side and extend down by the fall
        /// distance, so the object covers its falling water; for example depth 40 with no
        /// MaxFallDistance adds 40 to each side and 2048 below.
        /// </summary>
        protected override Bounds GetBounds () {
            var bounds = base.GetBounds();

            var depth = Depth.GetValueOrDefault(bounds.BottomRight.Y - bounds.TopLeft.Y);
            bounds.TopLeft.Y = bounds.BottomRight.Y - depth;

            if (LevelGeometry.FlowDownLeft || LevelGeometry.FlowDownRight) {
                bounds.TopLeft.X -= depth;
                bounds.BottomRight.X += depth;
                bounds.BottomRight.Y += LevelGeometry.MaxFallDistance.GetValueOrDefault(MaxFlowHeight);
                return bounds;
            } else {
                return bounds;
            }
        }

        public float? Depth {
            get {
                return _Depth;
            }
            // Notifies the level of the changed bounds first, then resizes the flow region to the
            // new water bounds.
            set {
                _Depth = value;
                RuntimeLevel.ObjectBoundsChanged(this);
                _FlowRegion.Bounds = GetWaterBounds();
            }
        }

        public override void Initialize () {
            base.Initialize();

            _CollisionList = Labyrinth.Game.NullCollisionList;

            // The region uses the water bounds, not the widened fall bounds, so only entities in
            // the pool itself count as inside.
            RuntimeLevel.Regions.Add(_FlowRegion = new RuntimeRegion(RuntimeLevel, GetWaterBounds()));
            RuntimeLevel.EventBus.Subscribe(_FlowRegion, "Enter", FlowRegion_Enter);
            RuntimeLevel.EventBus.Subscribe(_FlowRegion, "Leave", FlowRegion_Leave);
            // Keeps Tile in step with tileset reloads, alongside MaterialBuilder clearing its
            // cache on the same event.
            RuntimeLevel.EventBus.Subscribe(Game, "TilesetsReloaded", (e) => ResolveTile());

            ResolveTile();

            // The cues start only here, and IsFlowing depends only on RequiresSource.
            AllowWake = AllowSleep = true;
            if (IsFlowing) {
                if (LevelGeometry.FlowHorizontally)
                    HorizontalFlowCue.Play();
                if (LevelGeometry.FlowDownLeft)
                    LeftFlowCue.Play();
                if (LevelGeometry.FlowDownRight)
                    RightFlowCue.Play();
            }
        }

        /// <summary>
        /// Records entities entering the flow region; other event arguments are ignored.
        /// </summary>
        protected void FlowRegion_Enter (EventInfo e) {
            var re = e.Arguments as RuntimeEntity;
            if (re == null)
                return;

            _EntitiesInside.Add(re, true);
        }

        /// <summary>
        /// Drops an entity leaving the flow region, matching FlowRegion_Enter.
        /// </summary>
        protected void FlowRegion_Leave (EventInfo e) {
            var re = e.Arguments as RuntimeEntity;
            if (re == null)
                return;

            _EntitiesInside.Remove(re);
        }

        private void ResolveTile () {
            Tile = Game.ResolveTile(LevelGeometry.FluidName);
        }

        /// <summary>
        /// Builds a triangle strip with a bottom and a top vertex per sample, U scrolling with
        /// time; for width 200 and step 32 there are floor(6.25) = 6 segments of 33.3 units and 14
        /// vertices, and never fewer than 2 segments.
        /// </summary>
        private void DrawWater (Bounds bounds, Bounds clippedBounds) {
            var width = bounds.BottomRight.X - bounds.TopLeft.X;
            var height = bounds.BottomRight.Y - bounds.TopLeft.Y;
            var tileRect = Tile.Rectangle;
            var now = RuntimeLevel.LocalTime.Seconds;
            var flowOffset = (float)(now * LevelGeometry.FlowSpeed);
            // Time times FlowSpeed gives a scroll distance in pixels, divided by the tile width to
            // become a U offset.
            var flowU = (flowOffset / tileRect.Width);

            var tx = 1.0f / (float)tileRect.Width;
            var ty = 1.0f / (float)tileRect.Height;
            var scaleX = tx * width;
            var scaleY = ty * height;
            var surfaceStep = (float)SurfaceRenderStep;
            var segmentCount = Math.Max((int)Math.Floor(width / surfaceStep), 2);

            var m = MaterialBuilder.Get(Game, Tile.Texture);

            using (var batch = PrimitiveBatch<VertexPositionColorTexture>.New(Game.PendingFrame, (int)LevelGeometry.Layer, m)) {
                // The surface strip is skipped when its clipped bounds are off camera; the falls
                // are still drawn.
                if (LevelGeometry.FlowHorizontally && clippedBounds.Intersects(Game.Camera.Bounds)) {
                    using (var buffer = batch.CreateBuffer(segmentCount * 2 + 2)) {
                        var vw = buffer.GetWriter(segmentCount * 2 + 2);
                        var swayOffset = (float)(now * LevelGeometry.FlowSpeed / 50.0);
                        var xScaleU = width / segmentCount;
                        var segmentTexScale = scaleX / segmentCount;
                        var left = bounds.TopLeft.X;
                        var right = bounds.BottomRight.X;
                        var sway = LevelGeometry.SurfaceSway;
                        float yOffset = 0f;
                        var x = bounds.TopLeft.X;
                        var u = flowU;
                        // Samples more than one step outside the clipped bounds are skipped, so
                        // only the visible part is written while the strip still reaches the
                        // screen edges.
                        var minX = clippedBounds.TopLeft.X - surfaceStep;
                        var maxX = clippedBounds.BottomRight.X + surfaceStep;

                        for (int i = 0; i <= segmentCount; i++) {
                            if (!((x < minX) || (x > maxX))) {
                                vw.Write(new VertexPositionColorTexture(new Vector3(x, bounds.BottomRight.Y, 0), Colors.White, new Vector2(u, scaleY)));

                                // The first and last samples keep a flat top so the strip's ends
                                // meet the rectangle's sides.
                                if ((x <= left) || ((x + xScaleU) > right)) {
                                    yOffset = 0f;
                                } else {
                                    // A sine of x in step units plus a time phase, scaled by
                                    // SurfaceSway, gives the wave height.
                                    yOffset = (float)Math.Sin((x / surfaceStep) + swayOffset) * sway;
                                }

                                vw.Write(new VertexPositionColorTexture(new Vector3(x, bounds.TopLeft.Y + yOffset, 0), Colors.White, new Vector2(u, 0f)));
                            }

                            x += xScaleU;
                            u += segmentTexScale;
                        }

                        // A triangle strip needs at least three vertices to draw anything.
                        if (vw.Count >= 3)
                            batch.Add(vw.GetDrawCall(PrimitiveType.TriangleStrip));
                    }
                }

                if (LevelGeometry.FlowDownRight)
                    DrawFlowingWater(bounds, batch, +1);

                if (LevelGeometry.FlowDownLeft)
                    DrawFlowingWater(bounds, batch, -1);
            }
        }

        /// <summary>
        /// Draws one fall: xSign +1 pours off the right edge and -1 off the left, as a textured
        /// quad for the column plus an arc that bends the surface over the edge.
        /// </summary>
        private void DrawFlowingWater (Bounds bounds, PrimitiveBatch<VertexPositionColorTexture> batch, int xSign) {
            var width = bounds.BottomRight.X - bounds.TopLeft.X;
            var height = bounds.BottomRight.Y - bounds.TopLeft.Y;
            var tileRect = Tile.Rectangle;
            var now = RuntimeLevel.LocalTime.Seconds;
            var flowOffset = (float)(now * LevelGeometry.FlowSpeed);
            var flowU = (flowOffset / tileRect.Width);

            var tx = 1.0f / (float)tileRect.Width;
            var ty = 1.0f / (float)tileRect.Height;
            var scaleX = tx * width;
            var scaleY = ty * height;

            // The trace begins one unit outside the edge and one unit above the bottom, so it
            // starts clear of the pool's own edge.
            var start = xSign > 0 ? bounds.BottomRight : bounds.BottomLeft;
            start.X += xSign;
            start.Y -= 1.0f;

            var end = new Vector2(start.X, start.Y + LevelGeometry.MaxFallDistance.GetValueOrDefault(MaxFlowHeight));

            _Resolver.Fluid = this;
            _Resolver.start = start;
            _Resolver.end = end;
            _Resolver.Reset();
            // The obstruction test stops the trace on level geometry; the resolver's result is
            // where the fall lands.
            RuntimeLevel.ObstructionTest(_Resolver, ObstructionFlags.Geometry);
            end = _Resolver.result;

            // Both ends of the fall are moved to the edge the water falls over; for a left fall
            // they are shifted back by the water height just below, so the column is always one
            // water-height wide and lies past that edge.
            end.X = start.X = xSign > 0 ? bounds.BottomRight.X : bounds.BottomLeft.X;
            start.Y = bounds.BottomRight.Y;

            // In tile widths the fall length over FallSpeed gives the U span; with tile width 32
            // and a 320-unit fall, 10 / 2.75 is about 3.64.
            var fallDuration = tx * (end.Y - start.Y) / FallSpeed;
            var flowV = ty * height;
            // The water height in U, negative for a left fall so texture advances outward.
            var spanU = tx * height * xSign;
            // U at the outer side of the column, continuing from the surface strip's end on a
            // right fall.
            var width1U = flowU + (xSign > 0 ? scaleX : 0) + spanU;
            float? side1V = null, side2V = null;

            // A left fall swaps the V values of the two column sides so the texture faces outward
            // like a right fall.
            if (xSign < 0) {
                start.X -= height;
                end.X -= height;
                side1V = flowV;
                side2V = 0;
            } else {
                side1V = 0;
                side2V = scaleY;
            }

            // Room for 384 vertices, enough for the 4-vertex column writer and the 22-vertex arc
            // writer.
            using (var buffer = batch.CreateBuffer(3 * 128)) {
                var vw = buffer.GetWriter(4);

                // Four corners of the column as a fan, forming one quad whose U runs from the edge
                // to fallDuration past it.
                vw.Write(new VertexPositionColorTexture(new Vector3(end, 0), Colors.White, new Vector2(width1U + (fallDuration * xSign), side2V.Value)));
                vw.Write(new VertexPositionColorTexture(new Vector3(start, 0), Colors.White, new Vector2(width1U, side2V.Value)));
                vw.Write(new VertexPositionColorTexture(new Vector3(start.X + height, start.Y, 0), Colors.White, new Vector2(width1U, side1V.Value)));
                vw.Write(new VertexPositionColorTexture(new Vector3(end.X + height, end.Y, 0), Colors.White, new Vector2(width1U + (fallDuration * xSign), side1V.Value)));

                batch.Add(vw.GetDrawCall(PrimitiveType.TriangleFan));

                // The arc turns a quarter circle in 8 steps from straight up, clockwise to the
                // right side for xSign +1 and to the left side for -1.
                var quarterCircleSteps = 8;
                var angle = -(float)(Math.PI / 2.0);
                var angleStep = Math.Abs(angle / quarterCircleSteps) * xSign;
                var uStep = 0.0f;
                var uDelta = 1.0f / quarterCircleSteps;
                var arcEnd = Vector2.Zero;
                var arcStart = start;
                Vector2 up1, up2;

                // up1 and up2 are the U values at the arc's two ends, interpolated along it.
                if (xSign > 0) {
                    up1 = new Vector2(width1U - spanU, 0);
                    up2 = new Vector2(width1U, 0);
                } else {
                    up1 = new Vector2(flowU, 0);
                    up2 = new Vector2(width1U, 0);
                }

                var circleStart = 0;
                if (xSign < 0) {
                    // For a left fall the arc is written from the far end of the writer backwards,
                    // stepping by -2, so the strip winds the same way as for a right fall. With 8
                    // steps the start index is 8*2+4 = 20, the last pair of the 22-vertex writer.
                    circleStart += (quarterCircleSteps * 2) + 4;
                    start.X += height;
                    arcStart.X += height;
                }

                // The writer holds 2 vertices for each of the quarterCircleSteps+1 arc samples
                // plus the pairs that open and close the arc: 9*2+4 = 22 vertices.
                vw = buffer.GetWriter((quarterCircleSteps + 1) * 2 + 4);                

                // The opening pair joins the arc's centre to a bottom point one water-height back
                // from it.
                vw.Write(circleStart, new VertexPositionColorTexture(new Vector3(arcStart, 0), Colors.White, new Vector2(up1.X, scaleY)));
                vw.Write(circleStart + 1, new VertexPositionColorTexture(new Vector3(start.X - height, start.Y, 0), Colors.White, new Vector2(up1.X, 0)));

                // Indices move by two per pair in the fall's direction, backwards for a left fall.
                circleStart += 2 * xSign;

                for (int i = 0; i <= quarterCircleSteps; i++) {
                    // Point on the circle of radius height around the bottom corner.
                    arcEnd.X = (float)(Math.Cos(angle) * height) + start.X;
                    arcEnd.Y = (float)(Math.Sin(angle) * height) + start.Y;

                    var up = Vector2.Lerp(up1, up2, uStep);

                    vw.Write(circleStart, new VertexPositionColorTexture(new Vector3(arcStart, 0), Colors.White, new Vector2(up.X, scaleY)));
                    vw.Write(circleStart + 1, new VertexPositionColorTexture(new Vector3(arcEnd, 0), Colors.White, up));

                    angle += angleStep;
                    uStep += uDelta;
                    circleStart += 2 * xSign;
                }

                // The closing pair mirrors the opening one with up2's U.
                vw.Write(circleStart, new VertexPositionColorTexture(new Vector3(arcStart, 0), Colors.White, new Vector2(up2.X, scaleY)));
                vw.Write(circleStart + 1, new VertexPositionColorTexture(new Vector3(start.X - height, start.Y, 0), Colors.White, new Vector2(up2.X, 0)));

                batch.Add(vw.GetDrawCall(PrimitiveType.TriangleStrip));
            }
        }

        public override void Draw (DrawFlags flags, DrawParams options) {
            // Tints the first draw list entry with this fluid's current colour.
            _DrawList[0].Color = Color;

            // With a depth below the sway amplitude the waving top could cross the bottom, so
            // nothing is drawn.
            if ((Depth != null) && (Depth.Value < LevelGeometry.SurfaceSway))
                return;

            if (flags.Check(DrawFlags.Geometry)) {
                var bounds = GetWaterBounds();

                // Without a resolved tile a flat coloured quad is drawn; with one, textured water
                // is drawn only while flowing.
                if (Tile != null) {
                    if (IsFlowing) {
                        // Falls back to the full bounds when the camera intersection is null.
                        var clippedBounds = Bounds.FromIntersection(bounds, Game.Camera.Bounds) ?? bounds;
                        DrawWater(bounds, clippedBounds);
                    }
                } else {
                    using (var batch = Game.BeginPrimitiveBatch(true, (int)LevelGeometry.Layer, BlendModes.Alpha)) {
                        Primitives.FilledQuad(batch, bounds, Color);
                    }
                }
            }

            // Clears DebugGeometry before the base draw, so the base class skips its debug
            // geometry for fluids.
            if (flags.Check(DrawFlags.DebugGeometry))
                flags = flags.Toggle(DrawFlags.DebugGeometry);

            base.Draw(flags, options);

            if (flags.Check(DrawFlags.DebugHUD)) {
                using (var debugBatch = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha)) {
                    // The debug outline uses the fluid colour at half alpha.
                    _DrawList[0].DrawOutline(debugBatch, new DrawParams { Color = new Microsoft.Xna.Framework.Graphics.Color(Color.R, Color.G, Color.B, (byte)(Color.A / 2)) });
                }
            }
        }

        /// <summary>
        /// False whenever RequiresSource is set, true otherwise.
        /// </summary>
        public bool IsFlowing {
            get {
                if (LevelGeometry.RequiresSource)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Pushes each obstructing entity inside; when crushing, an entity that moved differently
        /// from the force hurts, e.g. force (-2,0) of squared length 4 with no movement differs by
        /// 4 &gt; 1, so it takes CrushDamage.
        /// </summary>
        protected void ApplyForceToEntities (Vector2 force) {
            var lengthSquared = force.LengthSquared();
            var crushing = LevelGeometry.CrushDamage > 0;

            foreach (var re in _EntitiesInside.Keys) {
                if (re.ShouldObstruct(this)) {
                    var movedBy = re.ApplyMotion(force);

                    if ((crushing) && (Math.Abs(lengthSquared - movedBy.LengthSquared()) > 1)) {
                        var health = re as IHasHealth;
                        if (health != null)
                            health.Injure(this, LevelGeometry.CrushDamage);
                    }
                }
            }
        }

        public override void Update () {
            using (Game.Tokens.UpdateWater.Start()) {
                base.Update();

                var applyForces = LevelGeometry.ApplyForce && (_FluidMaterial != null);
                var flowing = IsFlowing;
                // FlowSpeed spread over 60 updates gives the per-update push.
                var currentForce = (LevelGeometry.FlowSpeed / 60);
                var mat = _FluidMaterial;
                var bounds = Bounds;
                var waterBounds = GetWaterBounds();

                if (flowing) {
                    if (LevelGeometry.FlowHorizontally) {
                        // The force points against FlowSpeed's sign, matching Facing, which also
                        // negates it.
                        if (applyForces) {
                            // Apply the current's force to the entities inside the fluid.
                            ApplyForceToEntities(new Vector2(
                                -currentForce * mat.HorizontalFlowForce,
                                0
                            ));
                        }
                    }

                    if (LevelGeometry.FlowDownLeft) {
                        // The check uses the widened bounds, so falls below the pool still spray
                        // while visible.
                        if (bounds.Intersects(Game.Camera.Bounds)) {
                            // The emitter follows the traced fall span returned by the spray step.
                            LeftFlowEmitter.Bounds = SpawnFlowParticles(waterBounds, -1);
                        } else {
                            LeftFlowEmitter.Bounds = GetFlowBounds(waterBounds, -1);
                        }
                    }

                    if (LevelGeometry.FlowDownRight) {
                        if (bounds.Intersects(Game.Camera.Bounds)) {
                            RightFlowEmitter.Bounds = SpawnFlowParticles(waterBounds, 1);
                        } else {
                            RightFlowEmitter.Bounds = GetFlowBounds(waterBounds, 1);
                        }
                    }
                }
             }
        }

        /// <summary>
        /// Fluids never obstruct anything.
        /// </summary>
        public override bool ShouldObstruct (ICollidable obj) {
            return false;
        }

        /// <summary>
        /// Sprays 8 particles at random points within the given bounds, each moving up at 3 with
        /// slight random jitter and a random tint toward white.
        /// </summary>
        public void SpawnContactSpray (Bounds bounds, float alpha) {
            var spawnPosition = bounds.TopLeft;
            var velocity = new Vector2(0, -3f);
            var sprayCount = 8;

            for (int i = 0; i < sprayCount; i++) {
                spawnPosition.X = Game.RNG.NextFloat(bounds.TopLeft.X, bounds.BottomRight.X);
                spawnPosition.Y = Game.RNG.NextFloat(bounds.TopLeft.Y, bounds.BottomRight.Y);
                var perturb = new Vector2(
                    Game.RNG.NextFloat(-0.66f, 0.66f),
                    Game.RNG.NextFloat(-0f, -0.33f)
                );

                Game.SpawnSpray(
                    spawnPosition, Color.Lerp(Color, Colors.White, Game.RNG.NextFloat(0f, 0.4f)),
                    velocity + perturb,
                    alpha
                );
            }
        }

        /// <summary>
        /// Untraced full-length fall column, zero width, one unit outside the edge; used for sound
        /// when the fall is off camera.
        /// </summary>
        Bounds GetFlowBounds (Bounds bounds, int xSign) {
            var fallStart = xSign > 0 ? bounds.BottomRight : bounds.BottomLeft;
            var newStart = new Vector2(fallStart.X + xSign, fallStart.Y - 1.0f);
            var end = new Vector2(fallStart.X + xSign, fallStart.Y + LevelGeometry.MaxFallDistance.GetValueOrDefault(MaxFlowHeight));
            return new Bounds(newStart, end);
        }

        /// <summary>
        /// Traces the fall, spawns one spray particle at its landing point and returns the traced
        /// span for the emitter.
        /// </summary>
        Bounds SpawnFlowParticles (Bounds bounds, int xSign) {
            var fallStart = xSign > 0 ? bounds.BottomRight : bounds.BottomLeft;
            var start = new Vector2(fallStart.X + xSign, fallStart.Y - 1.0f);
            var end = new Vector2(fallStart.X + xSign, fallStart.Y + LevelGeometry.MaxFallDistance.GetValueOrDefault(MaxFlowHeight));
            var velocity = new Vector2(0, -3.5f);

            // The trace stops at the camera's bottom edge, so landings below the view are not
            // searched for.
            if (end.Y > Game.Camera.Bounds.BottomRight.Y)
                end.Y = Game.Camera.Bounds.BottomRight.Y;

            _Resolver.Fluid = this;
            _Resolver.start = start;
            _Resolver.end = end;
            _Resolver.Reset();
            RuntimeLevel.ObstructionTest(_Resolver, ObstructionFlags.Geometry);
            end = _Resolver.result;

            var spawnPosition = end;
            // X spreads from 3 units inside the edge to the water height plus 3 beyond it,
            // mirrored by xSign to match the column width.
            spawnPosition.X = fallStart.X + Game.RNG.NextFloat(-3.0f, (bounds.BottomRight.Y - bounds.TopLeft.Y) + 3.0f) * xSign;
            spawnPosition.Y += Game.RNG.NextFloat(-0.5f, 3.5f);
            var perturb = new Vector2(
                Game.RNG.NextFloat(-0.66f, 0.66f), 
                Game.RNG.NextFloat(-0f, -0.33f)
            );

            Game.SpawnSpray(
                spawnPosition, Color.Lerp(Color, Colors.White, Game.RNG.NextFloat(0f, 0.4f)),
                velocity + perturb,
                1.25f
            );

            return new Bounds(start, end);
        }

        /// <summary>
        /// Sound comes from a position derived from the water bounds, not the widened fall bounds.
        /// </summary>
        Vector2 IAudioEmitter.Position {
            get {
                var b = GetWaterBounds();
                return BoundsEmitter.ComputePosition(Game.Audio, ref b);
            }
        }

        Vector2 IAudioEmitter.Velocity {
            get {
                return Vector2.Zero;
            }
        }

        /// <summary>
        /// Faces against FlowSpeed's sign; zero speed gives facing 0.
        /// </summary>
        int IAudioEmitter.Facing {
            get {
                return -Math.Sign(LevelGeometry.FlowSpeed);
            }
        }
    }
}
