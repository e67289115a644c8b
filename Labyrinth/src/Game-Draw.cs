/*
 * Queues each frame's drawing into PendingFrame and presents frames that were built earlier. Draw
 * adds, in order, a clear, an optional backdrop, tile layers 0–4, geometry, entities, tile layers
 * 5–9, HUD, particles, overlays and a fade quad, using batch helpers that pick world-space or
 * screen-space materials by blend mode. When threaded drawing is on, Draw waits on _DrawThread
 * before base.Draw, and ThreadedDraw takes the frame stored in _FrameToDraw, prepares and draws it
 * under UseResourceLock, presents it, and records device loss in _DeviceLost. The screen color
 * combines _ScreenDarkness, Aram's teleport color and any active ScreenFader, and its alpha also
 * sets _ScreenBlurFactor for SetMipBias.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Squared.Game;
using Squared.Util;
using Squared.Util.Event;
using Labyrinth.Framework;
using Labyrinth.Render;
using LabyrinthModel;
using Squared.Task;

namespace Labyrinth
{
    public partial class Game : IEventSource, INamedObject
    {
        /// <summary>
        /// Copies the camera position, the zoom as a uniform two-axis scale, the projection matrix
        /// and game time in seconds into PendingFrameData.
        /// </summary>
        protected void UpdateFrameData () {
            PendingFrameData.ViewportPosition = Camera.ViewportPosition;
            PendingFrameData.ViewportScale = new Vector2(Camera.Zoom, Camera.Zoom);
            PendingFrameData.ProjectionMatrix = _ProjectionMatrix;
            PendingFrameData.Time = (float)GameTime.Seconds;
        }
        
        protected void RenderFrameToDraw () {
            // The exchange takes the frame and nulls the field in one atomic step, so each stored
            // frame is consumed at most once even if another thread stores the next one at the
            // same moment.
            var frame = Interlocked.Exchange(ref _FrameToDraw, null);

            // Preparing and drawing both happen while UseResourceLock is held; when no frame was
            // waiting, the lock is taken and released with no work done.
            lock (UseResourceLock) {
                if (frame != null) {
                    using (Tokens.Issue.Start())
                    using (frame) {
                        frame.Prepare();

                        // Device loss is checked between Prepare and Draw so a lost device skips
                        // Draw. The |= means this method can set the flag but never clear it.
                        _DeviceLost |= CheckGraphicsDeviceLost();

                        if (!_DeviceLost)
                            frame.Draw();
                    }
                }
            }

            // Checked again after the lock is released, so loss is still detected on calls that
            // had no frame to draw.
            _DeviceLost |= CheckGraphicsDeviceLost();
        }

        /// <summary>
        /// Order matters: the pending frame is rendered, then presented through base.EndDraw, then
        /// the device is checked. A DeviceLostException only sets _DeviceLost; any other exception
        /// passes on after the finally block.
        /// </summary>
        protected void ThreadedDraw (WorkerThread thread) {
            try {
                RenderFrameToDraw();

                using (Tokens.Present.Start())
                    base.EndDraw();

                _DeviceLost |= CheckGraphicsDeviceLost();
            } catch (DeviceLostException) {
                _DeviceLost = true;
            } finally {
                // Runs in finally, so _DrawDepth is decremented even when rendering or presenting
                // throws.
                Interlocked.Decrement(ref _DrawDepth);
            }
        }

        /// <summary>
        /// The batch is registered on PendingFrame at layerId. worldSpace selects Materials.Bitmap,
        /// otherwise ScreenSpaceBitmap, and either table is indexed by blend mode. Callers dispose
        /// the batch through using blocks.
        /// </summary>
        public BitmapBatch BeginBitmapBatch (bool worldSpace, int layerId, BlendModes blendMode) {
            return BitmapBatch.New(
                PendingFrame, layerId,
                (worldSpace) ? Materials.Bitmap[blendMode] : Materials.ScreenSpaceBitmap[blendMode]
            );
        }

        /// <summary>
        /// Same as BeginBitmapBatch, but always uses the Glimmer material with no blend-mode
        /// choice.
        /// </summary>
        public BitmapBatch BeginGlimmerBatch (int layerId) {
            return BitmapBatch.New(
                PendingFrame, layerId,
                Materials.Glimmer
            );
        }

        /// <summary>
        /// With blur on, the bias is _ScreenBlurFactor, which UpdateFading keeps between 0 and 2;
        /// for example, a fully opaque screen color gives 2. With blur off the bias is 0. Only
        /// sampler 0 is changed.
        /// </summary>
        public void SetMipBias (GraphicsDevice graphicsDevice, bool enableBlur) {
            var newBias = enableBlur ? _ScreenBlurFactor : 0.0f;

            graphicsDevice.SamplerStates[0].MipMapLevelOfDetailBias = newBias;
        }

        public void SetMipBias (GraphicsDevice graphicsDevice, float mipBias) {
            graphicsDevice.SamplerStates[0].MipMapLevelOfDetailBias = mipBias;
        }

        /// <summary>
        /// Maps a blend mode onto fixed-function render state. A mode not matched by any case
        /// leaves blending as it was; only CullMode changes.
        /// </summary>
        public static void SetBlendMode (RenderState renderState, BlendModes blendMode) {
            renderState.CullMode = CullMode.None; // just in case

            switch (blendMode) {
                case BlendModes.Copy:
                    // Copy writes source pixels as they are, with blending and alpha testing both
                    // off.
                    renderState.AlphaBlendEnable = false;
                    renderState.AlphaTestEnable = false;
                    break;

                case BlendModes.Alpha:
                case BlendModes.AlphaPremultiplied:
                    renderState.AlphaBlendEnable = true;
                    renderState.BlendFunction = BlendFunction.Add;
                    // Straight alpha gives src·srcA + dst·(1−srcA). The premultiplied form uses
                    // One as the source factor because the color already carries its alpha.
                    if (blendMode == BlendModes.Alpha) {
                        renderState.SourceBlend = Blend.SourceAlpha;
                        renderState.DestinationBlend = Blend.InverseSourceAlpha;
                    } else {
                        renderState.SourceBlend = Blend.One;
                        renderState.DestinationBlend = Blend.InverseSourceAlpha;
                    }
                    renderState.AlphaTestEnable = true;
                    break;

                case BlendModes.Additive:
                case BlendModes.AdditivePremultiplied:
                    renderState.AlphaBlendEnable = true;
                    renderState.BlendFunction = BlendFunction.Add;
                    if (blendMode == BlendModes.Additive)
                        renderState.SourceBlend = Blend.SourceAlpha;
                    else
                        renderState.SourceBlend = Blend.One;
                    // Additive keeps all of the destination and adds the source, scaled by its
                    // alpha unless the source is premultiplied.
                    renderState.DestinationBlend = Blend.One;
                    renderState.AlphaTestEnable = true;
                    break;

                case BlendModes.Subtractive:
                case BlendModes.SubtractivePremultiplied:
                    renderState.AlphaBlendEnable = true;
                    // ReverseSubtract computes dst·1 − src·factor, so these modes darken what is
                    // already drawn.
                    renderState.BlendFunction = BlendFunction.ReverseSubtract;
                    if (blendMode == BlendModes.Subtractive)
                        renderState.SourceBlend = Blend.SourceAlpha;
                    else
                        renderState.SourceBlend = Blend.One;
                    renderState.DestinationBlend = Blend.One;
                    renderState.AlphaTestEnable = true;
                    break;
            }
        }

        /// <summary>
        /// Draws one tile layer by index. DrawFlags.None returns before the profiling token starts.
        /// </summary>
        public void RenderLayer (int index, DrawFlags flags, DrawParams options) {
            if (flags == DrawFlags.None)
                return;

            using (Tokens.DrawTiles.Start()) {
                var layer = RuntimeLevel.Layers[index];
                // One ItemInfo instance is reused for every GetNext call in both loops below.
                SpatialCollection<RuntimeTile>.ItemInfo item = null;
                var bounds = Camera.Bounds;

                if (flags.Check(DrawFlags.Tiles)) {
                    // One draw call struct is reused for every tile. Its scale stays One, and only
                    // position, region, texture and colors are overwritten for each tile.
                    BitmapDrawCall dc = new BitmapDrawCall {
                        Scale = Vector2.One
                    };

                    // Indexes 0–4 sit above DrawLayers.Background and higher indexes sit above
                    // Foreground. For example, index 2 goes to Background + 3 and index 7 to
                    // Foreground + 8.
                    int baseLayer = ((index <= 4) ? DrawLayers.Background : DrawLayers.Foreground) + 1;
                    // Both batches share one layer. Tiles whose LevelTile sets Blur go to the
                    // BlurredTile material, and all others go to premultiplied-alpha bitmaps.
                    using (var batch = BeginBitmapBatch(true, baseLayer + index, BlendModes.AlphaPremultiplied))
                    using (var blurBatch = BitmapBatch.New(
                        PendingFrame, baseLayer + index,
                        Materials.BlurredTile
                    ))
                    using (var e = layer.GetItemsFromBounds(bounds))
                    while (e.GetNext(ref item)) {
                        // Results of the spatial query are checked again, so only tiles whose own
                        // bounds overlap the camera bounds are drawn.
                        if (item.Bounds.Intersects(bounds)) {
                            var ti = item.Item.TileInfo;
                            var lt = item.Item.LevelTile;


                            dc.Position = item.Bounds.TopLeft;
                            // The source region depends on the tile's variation and the current
                            // GameTime, so it can change from frame to frame.
                            dc.TextureRegion = ti.GetBounds(item.Item.Variation, GameTime);
                            dc.Texture = ti.Texture;
                            dc.MultiplyColor = lt.MultiplyColor;
                            dc.AddColor = lt.AddColor;

                            if (lt.Blur)
                                blurBatch.Add(ref dc);
                            else
                                batch.Add(ref dc);
                        }
                    }
                }

                // When DebugTileLayer is set, it alone decides the outlines: only that index is
                // outlined, whatever DebugTiles says. When it is unset, the flag decides.
                var drawTileOutlines = (DebugTileLayer.HasValue)
                    ? (DebugTileLayer.Value == index)
                    : flags.Check(DrawFlags.DebugTiles);

                if (drawTileOutlines) {
                    var color = options.GetColor(Colors.White, 0.5f);

                    // Outlines go to the Debug layer in world space, one for each item the bounds
                    // query returns, with no extra intersection test.
                    using (var batch = BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha))
                    using (var e = layer.GetItemsFromBounds(Camera.Bounds))
                        while (e.GetNext(ref item))
                            Primitives.OutlinedQuad(batch, item.Bounds, color);
                }
            }
        }

        /// <summary>
        /// Each geometry item gets its own copy of the flags, so removing DebugGeometry for one
        /// item does not affect the others. All items share one default DrawParams.
        /// </summary>
        public void RenderGeometry (DrawFlags flags) {
            if (flags == DrawFlags.None)
                return;

            using (Tokens.DrawGeometry.Start()) {
                var bounds = Camera.Bounds;
                var drawParams = new DrawParams();

                SpatialCollection<IRuntimeGeometry>.ItemInfo item = null;
                using (var e = RuntimeLevel.Geometry.GetItemsFromBounds(bounds))
                    while (e.GetNext(ref item)) {
                        var geom = item.Item;
                        DrawFlags thisFlags = flags;

                        // Debug geometry is drawn only for the selected layer, or for all when
                        // layer 0 (all layers, as in the editor) is chosen. Toggle is used only
                        // after Check, so it always clears the flag and never sets it.
                        if (DebugGeometryLayer.HasValue && DebugGeometryLayer.Value != geom.LevelGeometry.Layer && DebugGeometryLayer.Value != (GeometryLayer)0)
                            if (thisFlags.Check(DrawFlags.DebugGeometry))
                                thisFlags = thisFlags.Toggle(DrawFlags.DebugGeometry);

                        // Geometry draws itself with its adjusted flags.
                        geom.Draw(thisFlags, drawParams);
                    }
            }
        }

        /// <summary>
        /// Every entity the camera-bounds query returns draws itself with the global flags
        /// unchanged. There is no profiling token and no extra intersection test here.
        /// </summary>
        public void RenderEntities (DrawFlags flags) {
            if (flags == DrawFlags.None)
                return;

            var bounds = Camera.Bounds;
            SpatialCollection<RuntimeEntity>.ItemInfo item = null;

            using (var e = RuntimeLevel.Entities.GetItemsFromBounds(bounds))
                while (e.GetNext(ref item))
                    item.Item.Draw(flags);
        }

        /// <summary>
        /// A fade is removed only after its EndTime has passed and its end color is fully
        /// transparent. A fade that ends on a visible color stays active and keeps covering the
        /// screen.
        /// </summary>
        protected void UpdateFading () {
            if (_ActiveFade != null) {
                var end = _ActiveFade.EndColor;

                if ((_ActiveFade.EndTime < Squared.Util.Time.Ticks) && (end.A <= 0))
                    _ActiveFade = null;
            }

            // Runs after the expired-fade check, so a cleared fade no longer counts. Alpha maps
            // onto 0–2: alpha 128 gives 128/255·2 ≈ 1.0.
            _ScreenBlurFactor = (GetScreenColor().A / 255.0f) * 2f;
        }

        protected override void Draw (GameTime gameTime) {
            // When frame skipping and vertical sync are both on, only frames with an even
            // TotalFrames are drawn. Other frames return before anything is queued.
            if (ShouldFrameSkip && Settings.VerticalSync && !FrameCycle(2))
                return;

            using (Tokens.Draw.Start()) {
                UpdateFading();

                // The black clear is queued every frame, even in menus.
                ClearBatch.AddNew(PendingFrame, DrawLayers.Clear, Color.Black, Materials.Clear);

                // The backdrop shows only while the game is not running. It sits at layer −9998,
                // tinted gray 192, and is scaled to fill the viewport; a 640-wide texture in a
                // 1280-wide viewport gets an X scale of 2.
                if ((Backdrop != null) && (!GameRunning)) {
                    using (var batch = BitmapBatch.New(
                        PendingFrame, -9998,
                        Materials.ScreenSpaceBitmap[BlendModes.Copy]
                    )) {
                        batch.Add(new BitmapDrawCall(
                            Backdrop,
                            Vector2.Zero, new Bounds(Vector2.Zero, Vector2.One),
                            new Color(192, 192, 192, 255),
                            new Vector2(
                                ViewportWidth / (float) Backdrop.Width,
                                ViewportHeight / (float) Backdrop.Height
                            )
                        ));
                    }
                }

                // Bounds are refreshed before any Render call reads Camera.Bounds for its spatial
                // queries.
                Camera.UpdateBounds();

                if (GameRunning) {
                    DrawParams drawParams = default(DrawParams);
                    // Flags forced by the level are ORed in, so a level can turn on drawing the
                    // global settings leave off, but cannot turn any off.
                    var globalFlags = GlobalDrawFlags | RuntimeLevel.ForcedDrawFlags;

                    // Layers 0–4 are queued before geometry and entities and layers 5–9 after
                    // them, which matches the index-4 split of layer bases in RenderLayer.
                    for (int i = 0; i < 5; i++)
                        RenderLayer(i, globalFlags, drawParams);

                    RenderGeometry(globalFlags);
                    RenderEntities(globalFlags);

                    for (int i = 5; i < 10; i++)
                        RenderLayer(i, globalFlags, drawParams);
                    
                    if (ShowHUD) {
                        // The player HUD draws only when a Players object exists. The level's HUD
                        // draws in either case.
                        if (RuntimeLevel.Players != null)
                            RuntimeLevel.Players.Aram.Draw(DrawFlags.HUD);
                        RuntimeLevel.Draw(DrawFlags.HUD);
                    }

                    // Each particle system draws into PendingFrame at layer 400.
                    if (ShowParticles)
                        foreach (var ps in ParticleSystems)
                            ps.Draw(PendingFrame, 400);

                    EventOverlay.Draw(PendingFrame);
                    ProfilerOverlay.Draw(PendingFrame);

                    // The wait comes before base.Draw on both branches, so work queued on
                    // _DrawThread has completed first.
                    if (UseThreadedDraw)
                        _DrawThread.WaitForPendingWork();

                    // Execute any draw routines that ended up in the XNA draw pipeline
                    base.Draw(gameTime);

                    // Debug overlay drawn in screen space at layer 3001. The red strips cover the
                    // outer 5% of each edge and the yellow strips the next 5%. At 1280×720 the top
                    // red strip is 36 px tall, and the left yellow strip runs from x = 64 to x =
                    // 128.
                    if (ShowTitleSafeArea) {
                        using (var batch = BeginPrimitiveBatch(false, 3001, BlendModes.Alpha)) {
                            Primitives.FilledQuad(
                                batch,
                                Vector2.Zero,
                                new Vector2(ViewportWidth, ViewportHeight * 0.05f),
                                new Color(1f, 0f, 0f, 0.66f)
                            );
                            Primitives.FilledQuad(
                                batch,
                                new Vector2(0, ViewportHeight * 0.05f),
                                new Vector2(ViewportWidth * 0.05f, ViewportHeight * 0.95f),
                                new Color(1f, 0f, 0f, 0.66f)
                            );
                            Primitives.FilledQuad(
                                batch,
                                new Vector2(ViewportWidth * 0.95f, ViewportHeight * 0.05f),
                                new Vector2(ViewportWidth, ViewportHeight * 0.95f),
                                new Color(1f, 0f, 0f, 0.66f)
                            );
                            Primitives.FilledQuad(
                                batch,
                                new Vector2(0, ViewportHeight * 0.95f),
                                new Vector2(ViewportWidth, ViewportHeight),
                                new Color(1f, 0f, 0f, 0.66f)
                            );

                            Primitives.FilledQuad(
                                batch,
                                new Vector2(ViewportWidth * 0.05f, ViewportHeight * 0.05f),
                                new Vector2(ViewportWidth * 0.95f, ViewportHeight * 0.10f),
                                new Color(1f, 1f, 0f, 0.66f)
                            );
                            Primitives.FilledQuad(
                                batch,
                                new Vector2(ViewportWidth * 0.05f, ViewportHeight * 0.10f),
                                new Vector2(ViewportWidth * 0.10f, ViewportHeight * 0.90f),
                                new Color(1f, 1f, 0f, 0.66f)
                            );
                            Primitives.FilledQuad(
                                batch,
                                new Vector2(ViewportWidth * 0.90f, ViewportHeight * 0.10f),
                                new Vector2(ViewportWidth * 0.95f, ViewportHeight * 0.90f),
                                new Color(1f, 1f, 0f, 0.66f)
                            );
                            Primitives.FilledQuad(
                                batch,
                                new Vector2(ViewportWidth * 0.05f, ViewportHeight * 0.90f),
                                new Vector2(ViewportWidth * 0.95f, ViewportHeight * 0.95f),
                                new Color(1f, 1f, 0f, 0.66f)
                            );
                        }
                    }
                } else {
                    // When the game is not running, no layers, HUD or overlays are queued;
                    // base.Draw still runs after the draw-thread wait.
                    if (UseThreadedDraw)
                        _DrawThread.WaitForPendingWork();

                    base.Draw(gameTime);
                }

                // Queued after everything else on DrawLayers.Fade. The quad is skipped when alpha
                // is 0, so a clear screen adds no full-viewport quad.
                var screenColor = GetScreenColor();
                if (screenColor.A > 0) {
                    using (var batch = BeginPrimitiveBatch(false, DrawLayers.Fade, BlendModes.Alpha))
                        Primitives.FilledQuad(
                            batch,
                            Vector2.Zero,
                            new Vector2(ViewportWidth, ViewportHeight),
                            screenColor
                        );
                }

                // Batch mode skips the controller prompt and the progress display; GetScreenColor
                // already returns transparent in that mode.
                if (!BatchMode) {
                    if (!InputControls.Available)
                        DrawDisconnectedController();

                    _Progress.Draw();
                }
            }
        }

        /// <summary>
        /// Works in two passes over the keys. The first measures each string, keeping the widest
        /// width and summing the heights; the second draws the strings stacked in the same order.
        /// Null keys and unknown strings are skipped while measuring.
        /// </summary>
        public void DrawInputOverlay (params string[] stringKeys) {
            if (Strings == null || PCStrings == null || GamepadStrings == null)
                return;

            Vector2 overlaySize = Vector2.Zero;

            // The pooled buffer lines up index by index with stringKeys and is returned to the
            // pool when the block ends.
            using (var measuredStrings = DisposableBufferPool<MeasuredString>.Allocate(stringKeys.Length)) {
                for (var i = 0; i < stringKeys.Length; i++) {
                    if (stringKeys[i] == null)
                        continue;

                    var sg = GetString(stringKeys[i]);
                    if (sg == null)
                        continue;

                    var ms = sg.Text.Measure(this, new TextDrawParams(Color.White, 1.0f));
                    overlaySize.X = Math.Max(overlaySize.X, ms.Width);
                    overlaySize.Y += ms.Height;

                    measuredStrings.Data[i] = ms;
                }

                // If no string could be measured, no box or text is queued.
                if (overlaySize.X <= 0 || overlaySize.Y <= 0)
                    return;

                Vector2 margin = new Vector2(0.90f, 0.90f);
                // The box's bottom-right corner sits at 90% of the viewport. At 1280×720 with a
                // 300×60 overlay, pos is (852, 588).
                Vector2 pos = new Vector2(ViewportWidth, ViewportHeight) * margin - overlaySize;

                // Box, bitmaps and text use layers 4010, 4011 and 4012, so the background box lies
                // beneath the text.
                using (
                    var prims = BeginPrimitiveBatch(false, 4010, BlendModes.Alpha)
                )
                using (
                    var bitmaps = BeginBitmapBatch(false, 4011, BlendModes.AlphaPremultiplied)
                )
                using (
                    var strings = BeginStringBatch(4012)
                ) {
                    Primitives.FilledBorderedBox(
                        prims, pos, pos + overlaySize,
                        new Color(0f, 0f, 0f, (float)Menu.BackgroundOpacity), new Color(0, 0, 0, 0),
                        Menu.BorderSize
                    );

                    for (var i = 0; i < stringKeys.Length; i++) {
                        var sg = GetString(stringKeys[i]);
                        if (sg == null)
                            continue;

                        sg.Text.Draw(
                            new Bounds(pos, pos + measuredStrings.Data[i].TotalSize), null, strings, bitmaps, measuredStrings.Data[i]
                        );

                        // Each string starts directly below the one before, using the height
                        // measured in the first pass.
                        pos.Y += measuredStrings.Data[i].Height;
                    }
                }
            }
        }

        /// <summary>
        /// Shows a prompt that dims the screen. The wording depends on whether any gamepad is
        /// connected, and a keyboard alternative follows on the next line. Without a Font, nothing
        /// is drawn, including the input legend.
        /// </summary>
        protected void DrawDisconnectedController () {
            if (Font == null)
                return;

            string instruction = 
                (this.InputControls.ConnectedGamepadCount > 0) ?
                "Please press Start on your XBox 360 Controller to begin." :
                "Please connect an XBox 360 Controller and press Start to begin.";

            using (
                var prims = BeginPrimitiveBatch(false, 4010, BlendModes.Alpha)
            ) {
                using (
                    var strings = BeginStringBatch(4012)
                ) {
                    // The prompt's top is placed using MessageAlignment.Y across the height left
                    // after two lines. With height 720, LineSpacing 30 and alignment 0.5, y = (720
                    // − 60)·0.5 = 330.
                    var y = (ViewportHeight - (Font.LineSpacing * 2)) * MessageAlignment.Y;

                    // Measured first at the origin so its width can be used to center it
                    // horizontally.
                    var instructionDrawCall = new StringDrawCall(instruction, Vector2.Zero);
                    var instructionSize = strings.Measure(ref instructionDrawCall);
                    instructionDrawCall.Position = new Vector2(
                        (ViewportWidth - instructionSize.X) * 0.5f,
                        y
                    );
                    strings.Add(instructionDrawCall);

                    var overlaySize = instructionSize;
                    // The box is one line plus 4 px taller than the first line alone, so it also
                    // covers the keyboard line drawn below it.
                    overlaySize.Y += (Font.LineSpacing + 4);

                    // Darkens the whole viewport with 25%-alpha black under the box; both go in
                    // the same primitive batch at layer 4010.
                    Primitives.FilledQuad(prims, Vector2.Zero, new Vector2(ViewportWidth, ViewportHeight), new Color(0, 0, 0, 0.25f));
                    Primitives.FilledBorderedBox(
                        prims,
                        instructionDrawCall.Position, instructionDrawCall.Position + overlaySize,
                        new Color(0, 0, 0, 1.0f), new Color(0, 0, 0, 0), 16
                    );

                    y += instructionSize.Y;

                    var keyboardInstruction = "Or, press ENTER on your keyboard.";
                    var keyboardInstructionDrawCall = new StringDrawCall(keyboardInstruction, Vector2.Zero);
                    var keyboardInstructionSize = strings.Measure(ref keyboardInstructionDrawCall);
                    // Rebuilt at the centered position once its width is known, on the line below
                    // the first instruction.
                    keyboardInstructionDrawCall = new StringDrawCall(keyboardInstruction, new Vector2(
                        (ViewportWidth - keyboardInstructionSize.X) * 0.5f,
                        y
                    ));
                    strings.Add(keyboardInstructionDrawCall);
                }
            }

            // Called after both batches are disposed; the legend uses its own batches on the same
            // layers.
            DrawInputOverlay(
                "Legend_DisconnectedController"
            );
        }

        /// <summary>
        /// Batch mode always returns transparent, which turns off both the fade quad and screen
        /// blur.
        /// </summary>
        private Color GetScreenColor () {
            if (BatchMode)
                return Color.TransparentBlack;

            // The base is black with alpha _ScreenDarkness, read here as a 0–1 float.
            var result = new Color(0f, 0f, 0f, _ScreenDarkness);

            var teleportColor = (Aram != null) ? Aram.GetTeleportColor() : null;
            // A teleport color from Aram replaces the darkness value entirely rather than blending
            // with it.
            if (teleportColor != null)
                result = teleportColor.Value;

            if (_ActiveFade != null) {
                Color fade = _ActiveFade.GetColor();
                // The fade is added channel by channel and clamped, so a darkness alpha of 100
                // plus a fade alpha of 200 gives 255, not an overflowed byte.
                result = new Color(
                    (byte)Arithmetic.Clamp(result.R + fade.R, 0, 255),
                    (byte)Arithmetic.Clamp(result.G + fade.G, 0, 255),
                    (byte)Arithmetic.Clamp(result.B + fade.B, 0, 255),
                    (byte)Arithmetic.Clamp(result.A + fade.A, 0, 255)
                );
            }

            return result;
        }

        /// <summary>
        /// Replaces any active fade. The new fader is returned so the caller can keep a reference
        /// to it.
        /// </summary>
        public ScreenFader FadeScreen (Color startColor, Color endColor, float duration) {
            _ActiveFade = new ScreenFader(startColor, endColor, duration);
            return _ActiveFade;
        }

        /// <summary>
        /// Sets the camera's viewport rectangle directly from pixel coordinates.
        /// </summary>
        internal void SetCameraBounds (int left, int top, int width, int height) {
            Camera.ViewportRect = new Rectangle(left, top, width, height);
        }

        /// <summary>
        /// Each call opens and disposes its own string batch on DrawLayers.Menus.
        /// </summary>
        public void DrawText (Vector2 position, string text, Color textColor) {
            using (
                var strings = BeginStringBatch(DrawLayers.Menus)
            ) {
                strings.Add(new StringDrawCall(
                    text, position, textColor
                ));
            }
        }

        /// <summary>
        /// "portraits" and "chapters" pick their own image sets; any other category uses
        /// TextImages. If the chosen set is null, the result is null.
        /// </summary>
        public ImageRef GetTextImage (ImageKey id) {
            var imageSet = TextImages;
            switch (id.Category) {
                case "portraits":
                    imageSet = Portraits;
                    break;
                case "chapters":
                    imageSet = ChapterImages;
                    break;
            }

            if (imageSet == null)
                return null;

            return imageSet[id.Name];
        }

        /// <summary>
        /// Height is raised to at least Font.LineSpacing, so an empty string still takes up one
        /// full line.
        /// </summary>
        public Vector2 MeasureText (string text) {
            var result = Font.MeasureString(text);
            if (result.Y < Font.LineSpacing)
                result.Y = Font.LineSpacing;
            return result;
        }

        /// <summary>
        /// Text batches use the Text material, the shared SpriteBatch and Font, and
        /// _SpriteBatchMatrix as their transform.
        /// </summary>
        public StringBatch BeginStringBatch (int layer) {
            return StringBatch.New(
                PendingFrame, layer,
                Materials.Text, SpriteBatch, Font,
                _SpriteBatchMatrix
            );
        }

        /// <summary>
        /// worldSpace selects Materials.Geometry, otherwise ScreenSpaceGeometry, and either table
        /// is indexed by blend mode.
        /// </summary>
        public PrimitiveBatch<VertexPositionColor> BeginPrimitiveBatch (bool worldSpace, int layer, BlendModes blendMode) {
            return PrimitiveBatch<VertexPositionColor>.New(
                PendingFrame, layer,
                (worldSpace) ? Materials.Geometry[blendMode] : Materials.ScreenSpaceGeometry[blendMode]
            );
        }

        /// <summary>
        /// The position is rounded first, so all five copies start from one whole-pixel point.
        /// </summary>
        public void DrawOutlinedText (Vector2 position, string text, Color textColor, Color outlineColor) {
            using (
                var strings = BeginStringBatch(DrawLayers.Menus)
            ) {
                const float outlineSize = 1f;
                // The four outline copies are offset 1.2 px left, right, up and down from that
                // point.
                var diag = outlineSize * 1.2f;

                position = position.Round();
                var dc = new StringDrawCall(
                    text, position, outlineColor
                );

                dc.Position = new Vector2(position.X + -diag, position.Y);
                strings.Add(dc);

                dc.Position = new Vector2(position.X + diag, position.Y);
                strings.Add(dc);

                dc.Position = new Vector2(position.X, position.Y + -diag);
                strings.Add(dc);

                dc.Position = new Vector2(position.X, position.Y + diag);
                strings.Add(dc);

                // The real text is added last, in textColor, so it sits over the four outline
                // copies.
                dc.Position = position;
                dc.Color = textColor;
                strings.Add(dc);
            }
        }

        /// <summary>
        /// Spawns four sprays in dark red at 65% alpha. Each starts at a random point inside
        /// bounds, with velocity equal to direction scaled by a random factor between 1 and 1.5.
        /// </summary>
        public void SpawnCrushSpray (Vector2 direction, Bounds bounds) {
            Color spray = new Color(0.75f, 0, 0, 0.65f);

            for (int i = 0; i < 4; i++) {
                SpawnSpray(new Vector2(
                    RNG.NextFloat(bounds.TopLeft.X, bounds.BottomRight.X),
                    RNG.NextFloat(bounds.TopLeft.Y, bounds.BottomRight.Y)
                ), spray, direction * RNG.NextFloat(1f, 1.5f), 1.33f);
            }
        }

        /// <summary>
        /// True on every divisor-th frame: with TotalFrames 6, divisor 2 gives true and 3 also
        /// gives true. A divisor of 0 throws DivideByZeroException.
        /// </summary>
        public bool FrameCycle (int divisor) {
            return (TotalFrames % divisor) == 0;
        }

        /// <summary>
        /// Fixed category name reported through IEventSource.
        /// </summary>
        string IEventSource.CategoryName {
            get {
                return "Game";
            }
        }

        /// <summary>
        /// Fixed object name reported through INamedObject.
        /// </summary>
        string INamedObject.Name {
            get {
                return "game";
            }
        }

        /// <summary>
        /// Anchors the boss panel at the top-right corner, inset by HUDDistanceFromEdge as a
        /// fraction of the viewport. Opacity runs from 0 to 2: up to 1 it fades in the background
        /// and portrait, and above 1 the fill bar fades in. At 1.5, the panel is fully shown and
        /// the bar is at 0.5.
        /// </summary>
        public void DrawBossHealthHUD (string portraitName, HealthPool healthPool, AttackChain chainLock, float opacity) {
            var hudSize = Settings.HUDSize;

            var bgRef = HUDImages["boss_health_bg"];
            var bgSize = bgRef.Size.ToVec2() * hudSize;

            var barRef = HUDImages["boss_health_fill"];
            var barSize = barRef.Size.ToVec2();
            var barRegion = barRef.TextureRegion;
            barSize *= hudSize;

            var portraitRef = Portraits[portraitName];
            var portraitSize = portraitRef.Size.ToVec2() * hudSize;

            var topRight = new Vector2(
                ViewportWidth * (1 - Settings.HUDDistanceFromEdge),
                ViewportHeight * Settings.HUDDistanceFromEdge
            );
            var bgPosition = new Vector2(
                topRight.X - bgSize.X, topRight.Y
            );
            // With origin (0.5, 0.5), the portrait is centered at 89% across and 50% down the
            // background.
            var portraitPosition = bgPosition + (bgSize * new Vector2(0.89f, 0.50f));

            var barOpacity = MathHelper.Clamp(opacity - 1f, 0, 1);
            opacity = MathHelper.Clamp(opacity, 0, 1);
            var tint = new Color(opacity, opacity, opacity, opacity);

            using (var bb = BeginBitmapBatch(false, 1010, BlendModes.AlphaPremultiplied)) {
                var dc = new BitmapDrawCall(
                    bgRef.Texture, bgPosition, bgRef.TextureRegion, tint, hudSize
                );
                // Sort keys 0, 1 and 2 order the background, portrait and bar inside the one
                // batch.
                dc.SortKey = 0;
                bb.Add(dc);

                dc = new BitmapDrawCall(
                    portraitRef.Texture, portraitPosition, portraitRef.TextureRegion,
                    tint, new Vector2(hudSize, hudSize), new Vector2(0.5f, 0.5f)
                );
                dc.SortKey = 1;
                bb.Add(dc);

                // With origin (1, 0.5) below, the bar's right edge is placed at 77.5% across the
                // background.
                var intPosition = bgPosition + (new Vector2(0.775f, 0.49f) * bgSize);
                // The fill ratio is also scaled by barOpacity, so the bar grows while it fades in.
                // For example, 30 of 120 health at full bar opacity gives 0.25.
                var healthRatio = MathHelper.Clamp(healthPool.Health / (float)healthPool.HealthMax, 0, 1) * barOpacity;
                // The texture region is cut to that fraction of its width, so only part of the
                // fill image is drawn; 0.25 keeps a quarter.
                barRegion.BottomRight.X = barRegion.TopLeft.X + (barRegion.Size.X * healthRatio);
                tint = new Color(barOpacity, barOpacity, barOpacity, barOpacity);

                dc = new BitmapDrawCall(
                    barRef.Texture, intPosition, barRegion, tint, new Vector2(hudSize, hudSize), new Vector2(1, 0.5f)
                );
                // An active chain lock tints the bar with its color; otherwise transparent black
                // adds nothing.
                if (chainLock != null)
                    dc.AddColor = chainLock.GetColor();
                else
                    dc.AddColor = Color.TransparentBlack;
                dc.SortKey = 2;
                bb.Add(dc);
            }
        }
    }
}
