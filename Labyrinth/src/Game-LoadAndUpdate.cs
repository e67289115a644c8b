/*
 * Builds the render materials, loads startup content as a scheduler coroutine, swaps levels, and
 * drives each frame's update, camera blend and hand-off of the drawn frame. LoadContent creates
 * the content loaders and vertex declarations, calls LoadMaterials, then starts LoadGameData and
 * ActionRunner on the Scheduler. LoadGameData ends by starting LoadComplete, which reads
 * command-line switches and then either renders map tiles to PNG files and quits, or shows the
 * title screen. Update calls FrameUpdate, which steps the Scheduler and runs UpdateCamera.
 * BeginDraw creates PendingFrame, and EndDraw swaps it into _FrameToDraw before rendering it on
 * the draw thread or inline.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Squared.Task;
using Squared.Util;
using Color = Microsoft.Xna.Framework.Graphics.Color;
using Labyrinth.Framework;
using Labyrinth.Render;
using LabyrinthModel;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using Squared.Game;
using Squared.Util.Event;

namespace Labyrinth {
    public partial class Game : 
        Microsoft.Xna.Framework.Game, 
        INamedObject, 
        IEventSource
    {
        /// <summary>
        /// Builds a complete new MaterialSet before assigning it to Materials, and disposes the
        /// previous set only after that assignment. Repeated calls therefore replace the set
        /// without Materials ever pointing at a half-built one.
        /// </summary>
        protected void LoadMaterials () {
            var ms = new MaterialSet();

            _WorldSpaceGeomEffect = LoadEffect("basic");
            // The three clones copy the loaded "basic" effect so each one can hold its own
            // CurrentTechnique; every technique is picked by name from the same effect file.
            _WorldSpaceGeomEffect.CurrentTechnique = _WorldSpaceGeomEffect.Techniques["WorldSpaceUntextured"];
            _ScreenSpaceGeomEffect = CloneEffect(_WorldSpaceGeomEffect);
            _ScreenSpaceGeomEffect.CurrentTechnique = _ScreenSpaceGeomEffect.Techniques["ScreenSpaceUntextured"];

            _WorldSpaceTexturedEffect = CloneEffect(_WorldSpaceGeomEffect);
            _WorldSpaceTexturedEffect.CurrentTechnique = _WorldSpaceTexturedEffect.Techniques["WorldSpaceTextured"];
            _ScreenSpaceTexturedEffect = CloneEffect(_WorldSpaceGeomEffect);
            _ScreenSpaceTexturedEffect.CurrentTechnique = _ScreenSpaceTexturedEffect.Techniques["ScreenSpaceTextured"];

            _ParticleEffect = LoadEffect("particle");

            var blendModeComparer = new BlendModeComparer();

            // The clear material has no effect of its own: it uses only the plain geometry
            // declaration plus setup and cleanup callbacks that change render state.
            ms.Clear = new DelegateMaterial(
                _GeomDecl,
                new Action<DeviceManager>[] { SetupClearRenderState },
                new Action<DeviceManager>[] { CleanupClearRenderState }
            );

            // All five dictionaries share one comparer and are keyed by BlendModes; the loops
            // below fill them.
            ms.Geometry = new MaterialDictionary<BlendModes>(blendModeComparer);
            ms.TexturedGeometry = new MaterialDictionary<BlendModes>(blendModeComparer);
            ms.ScreenSpaceGeometry = new MaterialDictionary<BlendModes>(blendModeComparer);
            ms.Bitmap = new MaterialDictionary<BlendModes>(blendModeComparer);
            ms.ScreenSpaceBitmap = new MaterialDictionary<BlendModes>(blendModeComparer);

            var mat = new EffectMaterial(_GeomDecl, _WorldSpaceGeomEffect);
            // The loops cover the inclusive range 0 to 6, which is seven BlendModes values. A
            // blend mode with a value above 6 gets no entry in any dictionary unless lastBlendMode
            // is raised.
            const int firstBlendMode = 0,
                      lastBlendMode  = 6;
            // Returns a one-callback array that sets the blend mode and then the mip bias. It
            // serves both world-space and screen-space materials: callers pass true for
            // world-space ones and false for screen-space ones, and this uses SetMipBias's bool
            // overload.
            Func<bool, BlendModes, Action<DeviceManager>[]> getWSCallbacks = (blur, bm) => new Action<DeviceManager>[] {
                (dm) => {
                    SetBlendMode(dm.Device.RenderState, bm);
                    SetMipBias(dm.Device, blur);
                }
            };
            // Same as getWSCallbacks, except that it takes an explicit float bias and so uses
            // SetMipBias's float overload.
            Func<float, BlendModes, Action<DeviceManager>[]> getWSCallbacksWithBias = (bias, bm) => new Action<DeviceManager>[] {
                (dm) => {
                    SetBlendMode(dm.Device.RenderState, bm);
                    SetMipBias(dm.Device, bias);
                }
            };

            for (int i = firstBlendMode; i <= lastBlendMode; i++) {
                var bm = (BlendModes)i;

                // Every entry wraps the same EffectMaterial instance, so the seven materials share
                // one effect and differ only in the device-state callback; null means no cleanup
                // callbacks.
                ms.Geometry[bm] = new DelegateMaterial(mat, getWSCallbacks(true, bm), null);
            }

            // Reassigning mat does not touch the materials already built, because each one holds
            // the instance that existed when it was created.
            mat = new EffectMaterial(_GeomDecl, _ScreenSpaceGeomEffect);
            for (int i = firstBlendMode; i <= lastBlendMode; i++) {
                var bm = (BlendModes)i;

                ms.ScreenSpaceGeometry[bm] = new DelegateMaterial(mat, getWSCallbacks(false, bm), null);
            }

            mat = new EffectMaterial(_TexturedGeomDecl, _WorldSpaceTexturedEffect);
            for (int i = firstBlendMode; i <= lastBlendMode; i++) {
                var bm = (BlendModes)i;

                ms.TexturedGeometry[bm] = new DelegateMaterial(mat, getWSCallbacks(true, bm), null);
            }

            var textEffect = LoadEffect("text");

            // The text material alone uses an explicit float mip bias of -8 together with Alpha
            // blending, instead of the bool form used elsewhere.
            mat = new EffectMaterial(new VertexDeclaration(GraphicsDevice, BitmapVertex.Elements), textEffect, "ScreenSpaceTextTechnique");
            ms.Text = new DelegateMaterial(mat, getWSCallbacksWithBias(-8f, BlendModes.Alpha), null);

            var bitmapEffect = LoadEffect("bitmap");

            // Each bitmap material gets its own new VertexDeclaration built from
            // BitmapVertex.Elements, but both share bitmapEffect and differ only in technique
            // name.
            mat = new EffectMaterial(new VertexDeclaration(GraphicsDevice, BitmapVertex.Elements), bitmapEffect, "WorldSpaceBitmapTechnique");
            for (int i = firstBlendMode; i <= lastBlendMode; i++) {
                var bm = (BlendModes)i;
                ms.Bitmap[bm] = new DelegateMaterial(mat, getWSCallbacks(true, bm), null);
            }

            mat = new EffectMaterial(new VertexDeclaration(GraphicsDevice, BitmapVertex.Elements), bitmapEffect, "ScreenSpaceBitmapTechnique");
            for (int i = firstBlendMode; i <= lastBlendMode; i++) {
                var bm = (BlendModes)i;
                ms.ScreenSpaceBitmap[bm] = new DelegateMaterial(mat, getWSCallbacks(false, bm), null);
            }

            // BlurredTile wraps an existing DelegateMaterial, the premultiplied-alpha world-space
            // bitmap, rather than an EffectMaterial, and adds a callback that sets the mip bias to
            // 0.75.
            ms.BlurredTile = new DelegateMaterial(
                ms.Bitmap[BlendModes.AlphaPremultiplied],
                new Action<DeviceManager>[] { (dm) => SetMipBias(dm.Device, 0.75f) },
                null
            );

            mat = new EffectMaterial(new VertexDeclaration(GraphicsDevice, BitmapVertex.Elements), bitmapEffect, "WorldSpaceGlimmerTechnique");
            // Although it uses a world-space technique, Glimmer passes false to getWSCallbacks, so
            // it gets the same bias flag as the screen-space materials.
            ms.Glimmer = new DelegateMaterial(mat, getWSCallbacks(false, BlendModes.AlphaPremultiplied), null);

            var oldMaterials = Materials;

            Materials = ms;

            if (oldMaterials != null)
                oldMaterials.Dispose();
        }

        /// <summary>
        /// Chooses the PC table when no gamepad is connected and the gamepad table otherwise, then
        /// falls back to the shared Strings table if that lookup yields null. For example, with one
        /// pad connected, a name missing from GamepadStrings is looked up in Strings. This can only
        /// run after LoadGameData has assigned all three tables.
        /// </summary>
        public StringGroup GetString (string name) {
            StringGroup result = null;

            if (InputControls.ConnectedGamepadCount == 0)
                result = PCStrings[name];
            else
                result = GamepadStrings[name];

            if (result == null)
                result = Strings[name];

            return result;
        }

        /// <summary>
        /// Each block yields the loader's future, which suspends the coroutine until the load
        /// finishes, and only then reads Result. The progress display from ShowProgress stays up
        /// until the using block ends. The order matters: ParticleImages must be loaded before the
        /// particle systems below index into it.
        /// </summary>
        protected IEnumerator<object> LoadGameData () {
            IFuture loadSettings;

            using (var progress = ShowProgress()) {
                var loader          = ContentLoader;
                var contentPath     = GetContentPath();

                {
                    var f = loader.LoadContent<Texture2D>("progress_dot");
                    yield return f;
                    Dot = f.Result;
                }
                {
                    var f = loader.LoadContent<Texture2D>("backdrop");
                    yield return f;
                    Backdrop = f.Result;
                }

                yield return LoadAppropriateFont(loader);

                {
                    var f = loader.LoadContent<StringTable>("strings");
                    yield return f;
                    Strings = f.Result;
                }

                {
                    var f = loader.LoadContent<StringTable>("pc_strings");
                    yield return f;
                    PCStrings = f.Result;
                }

                {
                    var f = loader.LoadContent<StringTable>("gamepad_strings");
                    yield return f;
                    GamepadStrings = f.Result;
                }

                {
                    var f = loader.LoadContent<ImageSet>("text_images");
                    yield return f;
                    TextImages = f.Result;
                }

                // Settings loading and title music run as a background task alongside the
                // remaining loads, starting once the string tables and text images are in place.
                // Its future is awaited near the end, before LoadComplete is started.
                loadSettings = Scheduler.Start(LoadSettingsAndPlayBGM(), TaskExecutionPolicy.RunAsBackgroundTask);

                {
                    var f = loader.LoadContent<Texture2D>("logo");
                    yield return f;
                    Logo = f.Result;
                }

                {
                    var f = loader.LoadContent<Texture2D>("fleur");
                    yield return f;
                    Fleur = f.Result;
                }

                {
                    var f = loader.LoadContent<Texture2D>("check");
                    yield return f;
                    Check = f.Result;
                }

                {
                    var f = loader.LoadContent<SpriteFont>("Tahoma");
                    yield return f;
                    EditorFont = f.Result;
                }

                {
                    var f = loader.LoadContent<Texture2D>("crosshair");
                    yield return f;
                    Crosshair = f.Result;
                }

                {
                    var f = loader.LoadContent<Texture2D>("hook");
                    yield return f;
                    Hook = f.Result;
                }

                {
                    var f = loader.LoadContent<Texture2D>("potion");
                    yield return f;
                    Potion = f.Result;
                }

                {
                    var f = loader.LoadContent<Texture2D>("chain_link");
                    yield return f;
                    ChainLink = f.Result;
                }

                {
                    var f = loader.LoadContent<Texture2D>("glimmer");
                    yield return f;
                    Glimmer = f.Result;
                }

                {
                    var f = loader.LoadContent<ImageSet>("portraits");
                    yield return f;
                    Portraits = f.Result;
                }

                {
                    var f = loader.LoadContent<ImageSet>("hud");
                    yield return f;
                    HUDImages = f.Result;
                }

                {
                    var f = loader.LoadContent<ImageSet>("particles");
                    yield return f;
                    ParticleImages = f.Result;
                }

                {
                    var f = loader.LoadContent<ImageSet>("abilities");
                    yield return f;
                    AbilityImages = f.Result;
                }

                {
                    var f = loader.LoadContent<ImageSet>("chapters");
                    yield return f;
                    ChapterImages = f.Result;
                }

                // Two callbacks are shared across the particle systems: smoke, spray, hit and ring
                // use premultiplied alpha, while spark, sparkle and glint use additive
                // premultiplied blending.
                var alphaBlend = new Action<DeviceManager>(
                    (dm) => SetBlendMode(dm.Device.RenderState, BlendModes.AlphaPremultiplied)
                );
                var addBlend = new Action<DeviceManager>(
                    (dm) => SetBlendMode(dm.Device.RenderState, BlendModes.AdditivePremultiplied)
                );

                // Each system looks up its texture by name in ParticleImages, so every one of
                // these names must exist in the "particles" image set.
                SmokeParticles = new ParticleSystem(
                    Camera, _ParticleEffect, ParticleImages["smoke_puff"].Texture,
                    alphaBlend, UpdateSmoke
                );
                SparkParticles = new ParticleSystem(
                    Camera, _ParticleEffect, ParticleImages["spark"].Texture,
                    addBlend, UpdateSparks
                );
                SprayParticles = new ParticleSystem(
                    Camera, _ParticleEffect, ParticleImages["potion_spray"].Texture,
                    alphaBlend, UpdateSpray
                );
                SparkleParticles = new ParticleSystem(
                    Camera, _ParticleEffect, ParticleImages["tendrils"].Texture,
                    addBlend, UpdateSparkles
                );
                HitParticles = new ParticleSystem(
                    Camera, _ParticleEffect, ParticleImages["hit"].Texture,
                    alphaBlend, UpdateHits
                );
                GlintParticles = new ParticleSystem(
                    Camera, _ParticleEffect, ParticleImages["glint"].Texture,
                    addBlend, UpdateGlints
                );
                RingParticles = new ParticleSystem(
                    Camera, _ParticleEffect, ParticleImages["ring"].Texture,
                    alphaBlend, UpdateRings
                );

                // FrameUpdate updates only the systems in this array, so a new particle system
                // must also be listed here or it will never be updated.
                ParticleSystems = new[] {
                    SmokeParticles,
                    SparkParticles,
                    SprayParticles,
                    SparkleParticles,
                    HitParticles,
                    GlintParticles,
                    RingParticles
                };

                yield return LoadContentCoroutine(loader, true);
                yield return LoadSpriteSheetsCoroutine(loader, true);

                // The compiler is given FindNamedObject as its way to resolve names. GC.Collect
                // runs once after the bulk loading, while the progress display is still showing.
                ExpressionCompiler = new ExpressionCompiler(FindNamedObject);
                GC.Collect();
            }

            // The editor, constant editor, reload listener and battery indicator are set up after
            // the progress display has closed.
            Editor = new Editor(this);
            Components.Add(Editor);
            ConstantEditor = new ConstantEditor();

            InputControls.ReloadAssets.AddListener(ReloadAssetsListener);

            Components.Add(new BatteryIndicator(this));

            // Waits for the background settings task to finish, then hands control to
            // LoadComplete.
            yield return loadSettings;
            yield return new Start(LoadComplete());
        }

        /// <summary>
        /// Renders a whole map as screen-sized PNG tiles. If threaded drawing is on, it first
        /// drains the draw thread and turns it off so that later draws run synchronously on this
        /// coroutine; it also hides particles. For example, with bounds from (0,0) to (2000,1000)
        /// and a 1280x720 back buffer, x takes the values 0 and 1280 and y takes 0 and 720, which
        /// writes tiles named _00,00, _01,00, _00,01 and _01,01.
        /// </summary>
        protected IEnumerator<object> RenderMapTiles (string mapName) {
            if (UseThreadedDraw) {
                _DrawThread.WaitForPendingWork();
                UseThreadedDraw = false;
            }

            ShowParticles = false;

            // The resolve target matches the back buffer's size and format, so each resolve
            // captures exactly one screen; it is disposed once every tile has been written.
            using (var rt = new ResolveTexture2D(GraphicsDevice, GraphicsDevice.PresentationParameters.BackBufferWidth, GraphicsDevice.PresentationParameters.BackBufferHeight, 1, GraphicsDevice.PresentationParameters.BackBufferFormat)) {
                Labyrinth.Level level;
                using (var progress = ShowProgress()) {
                    var f = LoadLevel(mapName);
                    yield return f;
                    level = f.Result;
                }

                var runtimeLevel = Labyrinth.RuntimeLevel.FromLevel(this, level);

                ApplyLevel(runtimeLevel);

                var bounds = runtimeLevel.ComputeBounds();
                var mapTitle = Path.GetFileNameWithoutExtension(mapName);

                // _BatchOutputDirectory is set only by --output_dir, so that switch must come
                // before --render_map on the command line, because LoadComplete handles switches
                // in order.
                File.WriteAllText(Path.Combine(_BatchOutputDirectory, String.Format("{0}.bounds", mapTitle)), bounds.ToString());

                // Lets one Scheduler step, and so one FrameUpdate, pass after the level is applied
                // before the first capture.
                yield return new WaitForNextStep();

                float yIndex = 0;
                for (var y = bounds.TopLeft.Y; y <= bounds.BottomRight.Y; ) {
                    float xIndex = 0;
                    for (var x = bounds.TopLeft.X; x <= bounds.BottomRight.X; ) {
                        // Positions the camera directly, bypassing CameraStack, and uses
                        // UpdateBounds rather than the level constraints that UpdateCamera applies
                        // outside the editor.
                        Camera.ViewportPosition = new Vector2(x, y);
                        Camera.UpdateBounds();

                        BatchDrawToTexture(rt);

                        rt.Save(Path.Combine(_BatchOutputDirectory, String.Format("{0}_{1:00},{2:00}.png", mapTitle, (int)Math.Floor(xIndex), (int)Math.Floor(yIndex))), ImageFileFormat.Png);

                        x += rt.Width;
                        xIndex += 1;
                    }

                    y += rt.Height;
                    yIndex += 1;
                }
            }
        }

        /// <summary>
        /// Draws one frame, resolves the back buffer into target, draws target back onto the screen
        /// with SpriteBatch, and then calls base.EndDraw. That base call skips this class's EndDraw
        /// and its draw-thread hand-off.
        /// </summary>
        protected void BatchDrawToTexture (ResolveTexture2D target) {
            BatchDraw();

            GraphicsDevice.ResolveBackBuffer(target);
            SpriteBatch.Begin();
            SpriteBatch.Draw(target, Vector2.Zero, Color.White);
            SpriteBatch.End();

            base.EndDraw();
        }

        /// <summary>
        /// Runs the same steps as a normal draw, but synchronously: the overridden BeginDraw
        /// creates PendingFrame, Draw fills it, it is swapped in and its data updated, and it is
        /// rendered on this thread. Nothing is rendered if base.BeginDraw refuses under
        /// UseResourceLock.
        /// </summary>
        protected void BatchDraw () {
            if (BeginDraw()) {
                Draw(new GameTime());
                SwapFrameToDraw();
                UpdateFrameData();

                lock (UseResourceLock) {
                    if (!base.BeginDraw())
                        return;
                }

                RenderFrameToDraw();
            }
        }

        /// <summary>
        /// Scans the command line in order. --output_dir and --render_map each consume the
        /// following argument through i += 1, and every other argument is ignored. Each
        /// --render_map renders its map in turn, so several maps can be rendered in one run. After
        /// the scan, batch mode quits instead of showing the title screen.
        /// </summary>
        protected IEnumerator<object> LoadComplete () {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++) {
                if (args[i].StartsWith("--")) {
                    switch (args[i]) {
                        case "--output_dir":
                            _BatchOutputDirectory = args[i + 1];
                            if (!Directory.Exists(_BatchOutputDirectory))
                                Directory.CreateDirectory(_BatchOutputDirectory);
                            i += 1;
                            continue;
                        case "--render_map":
                            BatchMode = true;
                            var mapName = args[i + 1];
                            yield return RenderMapTiles(mapName);
                            i += 1;
                            continue;
                    }
                }
            }

            if (!BatchMode) {
                DataReporter.Initialize();
                yield return ShowTitleScreen();
            } else {
                Quit();
            }
        }

        /// <summary>
        /// The title music cue starts only after LoadSettings has finished.
        /// </summary>
        internal IEnumerator<object> LoadSettingsAndPlayBGM () {
            yield return LoadSettings();

            Audio.PlayCue("Music", "Title Screen");
        }

        /// <summary>
        /// Drops the cached storage device reference; does nothing if it is already null.
        /// </summary>
        internal void InvalidateStorageDevice () {
            if (_StorageDevice != null) {
                _StorageDevice = null;
            }
        }

        /// <summary>
        /// The old level is told about its successor, then disposed before the new one is
        /// initialized. Event handlers are attached only when moving from no level to a level and
        /// detached only when moving from a level to none, so they stay attached across
        /// level-to-level swaps. Passing null unloads the current level.
        /// </summary>
        internal void ApplyLevel (RuntimeLevel newLevel) {
            var oldLevel = RuntimeLevel;

            if (RuntimeLevel != null) {
                RuntimeLevel.OnLevelUnload(newLevel);
                RuntimeLevel.Dispose();
            }

            if (newLevel != null) {
                // Level and RuntimeLevel are assigned before Initialize runs, and batch mode skips
                // OnLevelLoad.
                Level = newLevel.Level;
                RuntimeLevel = newLevel;
                newLevel.Initialize();
                if (!BatchMode)
                    newLevel.OnLevelLoad(oldLevel);

                if (RuntimeLevel.Players != null)
                    RuntimeLevel.Players.Apply(this);

                // The camera is reset after player data has been applied from the new level.
                Camera.Reset();

                if (oldLevel == null)
                    AttachEventHandlers();

                EventBus.Broadcast(this, "LevelLoaded", RuntimeLevel);

                // Starts a ramp of the global MusicIntensity variable and flushes the audio
                // emitter cache for the new level.
                Audio.GlobalVariables.BeginRamp("MusicIntensity", 0, 0.5f);
                Audio.FlushEmitterCache();
            } else {
                if (oldLevel != null)
                    DetachEventHandlers();

                RuntimeLevel = null;
                Level = null;
            }
        }

        /// <summary>
        /// The order matters: LoadMaterials uses _GeomDecl, and LoadGameData uses ContentLoader, so
        /// both must exist first. The two coroutines keep running while the window is unfocused.
        /// </summary>
        protected override void LoadContent () {
            // CreateResourceLock is passed to the content loader here and is also taken around
            // ApplyChanges in EndDraw, so content creation and graphics-device changes share one
            // lock.
            ContentLoader = new ContentLoader(new ContentManager(Services, "Content"), GraphicsDevice, CreateResourceLock);
            TextureAndContentLoader = new TextureAndContentLoader(this, ContentLoader, GetContentPath());

            SpriteBatch = new SpriteBatch(GraphicsDevice);

            _GeomDecl = new VertexDeclaration(GraphicsDevice, VertexPositionColor.VertexElements);
            _TexturedGeomDecl = new VertexDeclaration(GraphicsDevice, VertexPositionColorTexture.VertexElements);

            LoadMaterials();

            Scheduler.Start(LoadGameData(), TaskExecutionPolicy.RunWhileFocusLost);
            Scheduler.Start(ActionRunner(), TaskExecutionPolicy.RunWhileFocusLost);
        }

        /// <summary>
        /// Checks _PendingAction on every Scheduler step and runs at most one action at a time,
        /// with the progress display shown. Setting _PendingAction again before it is picked up
        /// keeps only the last value, and an action set while another is running waits until the
        /// running one finishes.
        /// </summary>
        protected IEnumerator<object> ActionRunner () {
            var wait = new WaitForNextStep();
            Func<IEnumerator<object>> action;

            while (true) {
                if (_PendingAction == null) {
                    yield return wait;
                    continue;
                }

                action = _PendingAction;
                _PendingAction = null;

                using (var progress = ShowProgress()) {
                    var fAction = Scheduler.Start(action(), TaskExecutionPolicy.RunWhileFocusLost);
                    yield return fAction;
                }
            }
        }

        /// <summary>
        /// Batch mode is never paused. Otherwise the game counts as paused while the window is
        /// inactive, while it has been paused explicitly, or while input is unavailable. The setter
        /// stores only the explicit flag, so setting false does not unpause an inactive window.
        /// </summary>
        public bool Paused {
            get {
                if (BatchMode)
                    return false;
                if (!IsActive)
                    return true;
                if (_Paused)
                    return true;
                if (!InputControls.Available)
                    return true;

                return false;
            }
            set {
                _Paused = value;
            }
        }

        /// <summary>
        /// Disposes every tileset and then clears the dictionary, so no disposed tileset remains
        /// reachable through it.
        /// </summary>
        protected void DisposeTilesets () {
            foreach (var ts in Tilesets.Values) {
                ts.Dispose();
            }

            Tilesets.Clear();
        }

        /// <summary>
        /// Same pattern as DisposeTilesets, for sprites.
        /// </summary>
        protected void DisposeSprites () {
            foreach (var sprite in Sprites.Values) {
                sprite.Dispose();
            }

            Sprites.Clear();
        }

        /// <summary>
        /// Waits for pending draw work before disposing the draw thread, then disposes the
        /// scheduler and the current level, then tilesets and sprites, and releases audio content
        /// before the audio system itself.
        /// </summary>
        protected override void UnloadContent () {
            if (UseThreadedDraw)
                _DrawThread.WaitForPendingWork();
            _DrawThread.Dispose();

            Scheduler.Dispose();

            if (RuntimeLevel != null)
                RuntimeLevel.Dispose();

            DisposeTilesets();
            DisposeSprites();

            Audio.DisposeContent();
            Audio.Dispose();
        }

        protected override void Update (GameTime gameTime) {
            // The snapshot is taken before BeginFrame, so the overlay shows the frame that has
            // just finished.
            if (ProfilerOverlay.Visible) {
                _CurrentProfileSnapshot = Profiler.TakeSnapshot();
                ProfilerOverlay.SetCurrentSnapshot(_CurrentProfileSnapshot);
            }

            Profiler.BeginFrame();

            var elapsedTicks = gameTime.ElapsedGameTime.Ticks;

            // With frame skipping under a fixed time step, FrameUpdate runs twice on half the
            // ticks. For example, 166666 ticks become two updates of 83333 each: game time
            // advances by the same total, but the logic steps twice.
            if (ShouldFrameSkip && IsFixedTimeStep) {
                elapsedTicks /= 2;
                FrameUpdate(elapsedTicks);
            }

            FrameUpdate(elapsedTicks);

            base.Update(gameTime);
        }

        /// <summary>
        /// Runs one logic step. Game time, level updates and particles advance only while unpaused,
        /// but InputControls, the Scheduler and the camera run even while paused, so coroutines and
        /// menus keep working.
        /// </summary>
        protected void FrameUpdate (long elapsedTicks) {
            using (Tokens.Update.Start()) {
                var wantDarkness = Paused || !InputControls.Available;
                if ((Editor != null) && Editor.Visible)
                    wantDarkness = false;

                // Darkness changes per step, not per unit of time, and is clamped to the range 0
                // to 0.5. Starting from 0, it reaches 0.5 after 8 steps of 1/15; fading back out
                // at 1/30 per step takes 15 steps.
                const float fadeRate = 1f / 15f;

                _ScreenDarkness = MathHelper.Clamp(
                    _ScreenDarkness + (wantDarkness ? fadeRate : -(fadeRate / 2)),
                    0, 0.5f
                );

                if (!Paused)
                    GameTime.Advance(elapsedTicks);

                InputControls.Update(IsActive);

                if (GameRunning && !Paused) {
                    RuntimeLevel.Update(Camera);
                }

                // Coroutines resume here, after input and the level update and before the camera
                // update, so their changes are visible to UpdateCamera in the same step.
                Scheduler.Step();

                if (GameRunning) {
                    UpdateCamera();
                }

                DataReporter.Update();

                if (GameRunning && !Paused) {
                    foreach (var ps in ParticleSystems) {
                        ps.Update();
                    }
                }

                Audio.Update();

                // Counts FrameUpdate calls, so a frame-skipped Update adds 2.
                TotalFrames += 1;
            }
        }

        /// <summary>
        /// Only queues the point; it is handled on the next UpdateCamera, which runs only while
        /// GameRunning.
        /// </summary>
        public void CameraLookAt (Vector2 position, float duration) {
            CameraLookAtQueue.Add(new LookAtItem {
                Position = position,
                Duration = duration
            });
        }

        protected void UpdateCamera () {
            // Viewport size is converted to world units: for example, a width of 1280 at zoom 2
            // gives 640.
            var viewportWidth = (ViewportWidth / Camera.Zoom);
            var viewportHeight = (ViewportHeight / Camera.Zoom);

            // Look-at camera will be enabled if any of the points in the look-at queue are not on-screen
            // when that frame ends.

            if (CameraLookAtQueue.Count > 0) {
                // The inner box is inset 10% horizontally and 15% vertically. For example, a
                // viewport at (0,0) that is 1000x600 world units has an inner box from (100,90) to
                // (900,510).
                var innerTopLeft = new Vector2(Camera.ViewportPosition.X + (viewportWidth * 0.1f), Camera.ViewportPosition.Y + (viewportHeight * 0.15f));
                var innerBottomRight = new Vector2(Camera.ViewportPosition.X + (viewportWidth * 0.9f), Camera.ViewportPosition.Y + (viewportHeight * 0.85f));
                var min = new Vector2(float.MaxValue, float.MaxValue);
                var max = new Vector2(float.MinValue, float.MinValue);
                // Starts at 1, so the resulting controller's duration is the largest queued
                // duration but never less than 1.
                float duration = 1f;
                int offScreenItems = CameraLookAtQueue.Count;

                for (int i = 0; i < CameraLookAtQueue.Count; i++) {
                    var item = CameraLookAtQueue[i];
                    duration = Math.Max(item.Duration, duration);

                    min.X = Math.Min(min.X, item.Position.X);
                    min.Y = Math.Min(min.Y, item.Position.Y);
                    max.X = Math.Max(max.X, item.Position.X);
                    max.Y = Math.Max(max.Y, item.Position.Y);

                    if (
                        (item.Position.X >= innerTopLeft.X) &&
                        (item.Position.Y >= innerTopLeft.Y) &&
                        (item.Position.X <= innerBottomRight.X) &&
                        (item.Position.Y <= innerBottomRight.Y)
                    ) {
                        offScreenItems -= 1;
                    }
                }

                // The target is the centre of the bounding box around all queued points. A
                // controller is pushed if that centre or any single point lies outside the inner
                // box. With the box above, points (50,300) and (400,300) have their centre
                // (225,300) inside, but 50 < 100, so a controller is still added.
                var center = min + ((max - min) / 2);

                if (
                    (center.X < innerTopLeft.X) ||
                    (center.Y < innerTopLeft.Y) ||
                    (center.X > innerBottomRight.X) ||
                    (center.Y > innerBottomRight.Y) ||
                    (offScreenItems != 0)
                ) {
                    CameraStack.Add(new LookAtCameraController(center, duration));
                }

                // The queue is emptied on every pass, whether or not a controller was added.
                CameraLookAtQueue.Clear();
            }

            // Starting from zero, each controller moves the running position toward its own
            // position by its weight, so a later controller with weight 1 fully overrides earlier
            // ones. For example, A=(100,0) with weight 1 followed by B=(200,0) with weight 0.25
            // gives 125. A negative weight removes the controller, and i-- keeps the loop from
            // skipping the next one.
            Vector2 newPosition = default(Vector2);

            for (var i = 0; i < CameraStack.Count; i++) {
                var controller = CameraStack[i];
                var cameraPosition = controller.GetCameraPosition(viewportWidth, viewportHeight);
                var weight = controller.GetWeight();

                if (weight < 0) {
                    CameraStack.RemoveAt(i);
                    i--;
                    continue;
                }

                newPosition = new Vector2(
                    newPosition.X + ((cameraPosition.X - newPosition.X) * weight),
                    newPosition.Y + ((cameraPosition.Y - newPosition.Y) * weight)
                );
            }

            // The blended position is offset by ViewportRect's X and Y before being used as the
            // viewport position.
            Camera.ViewportPosition = new Vector2(newPosition.X - Camera.ViewportRect.X, newPosition.Y - Camera.ViewportRect.Y);

            if (Editor.Visible)
                Camera.UpdateBounds();
            else
                Camera.UpdateConstraints(RuntimeLevel);
        }

        protected override bool BeginDraw () {
            // _DrawDepth is incremented on every call, and once it exceeds 1 a threaded draw is
            // first allowed to finish its pending work.
            if (Interlocked.Increment(ref _DrawDepth) > 1) {
                if (UseThreadedDraw) 
                    _DrawThread.WaitForPendingWork();
            }

            // In normal play, fixed time-step is turned on exactly when vertical sync is off;
            // batch mode leaves it unchanged.
            if (!BatchMode)
                base.IsFixedTimeStep = !Settings.VerticalSync;

            // A fresh frame is created on every call, and the method always returns true, so Draw
            // always follows.
            PendingFrame = RenderManager.CreateFrame();

            return true;
        }

        /// <summary>
        /// Interlocked.Exchange publishes the new frame to the draw thread in one atomic step and
        /// returns the frame it replaced, which is then disposed. When no frame is pending,
        /// _FrameToDraw is left unchanged.
        /// </summary>
        protected void SwapFrameToDraw () {
            if (PendingFrame != null) {
                var toDraw = PendingFrame;
                PendingFrame = null;

                var oldFrameToDraw = Interlocked.Exchange(ref _FrameToDraw, toDraw);
                if (oldFrameToDraw != null)
                    oldFrameToDraw.Dispose();
            }
        }

        protected override void EndDraw () {
            // Waiting for the draw thread before the swap keeps its pending work from overlapping
            // the swap and the disposal of the old frame.
            if (UseThreadedDraw)
                _DrawThread.WaitForPendingWork();

            SwapFrameToDraw();
            UpdateFrameData();

            lock (CreateResourceLock) {
                _Graphics.ApplyChanges();
            }

            // base.BeginDraw is called here under UseResourceLock; if it fails, the frame has been
            // swapped in but is not rendered this time.
            lock (UseResourceLock) {
                if (!base.BeginDraw())
                    return;
            }

            // With threaded drawing, the draw thread is asked to render; otherwise ThreadedDraw
            // runs synchronously on this thread with the same thread object.
            if (UseThreadedDraw)
                _DrawThread.RequestWork();
            else
                ThreadedDraw(_DrawThread);

            // Device loss is checked only while the window is active, and only after any threaded
            // draw has finished.
            if ((_DeviceLost) && (IsActive)) {
                if (UseThreadedDraw)
                    _DrawThread.WaitForPendingWork();
                _DeviceLost = CheckGraphicsDeviceLost();
            }
        }
    }
}
