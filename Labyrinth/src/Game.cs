/*
 * Top-level game object for an XNA title. The constructor sets up the graphics device manager,
 * scheduler, audio, profiling, reporting and event bus, and Initialize finishes the setup that
 * needs a live graphics device. Player settings pass through ApplySettings into the device
 * manager's preferences and the frame rate target. The device reset handlers hold the two resource
 * locks for the whole reset, so any thread locking them waits. Input listeners start menu
 * coroutines on the task scheduler; messages, dialogues and storage loads return futures that
 * finish when the UI closes or the load ends. It also offers collision queries against the running
 * level, tile lookup by id, and pause, picture and progress helpers that return Finally objects to
 * undo themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Squared.Game;
using Squared.Game.Serialization;
using Squared.Game.GamerServices;
using Squared.Util;
using Squared.Game.Input;
using LabyrinthModel;
using Squared.Task;
using System.Reflection;
using Squared.Util.Event;

namespace Labyrinth {
    public partial class Game : Microsoft.Xna.Framework.Game, INamedObject, IEventSource {
        /// <summary>
        /// Shared empty array, so callers can return "no collisions" without allocating a new array
        /// each time.
        /// </summary>
        public readonly static DrawablePolygon[] NullCollisionList = new DrawablePolygon[0];
        /// <summary>
        /// Resolves type names by searching this game's assembly first and then the model assembly,
        /// in that order.
        /// </summary>
        public static TypeResolverChain TypeResolver = new TypeResolverChain(new AssemblyTypeResolver(LabyrinthAssembly.Assembly), new AssemblyTypeResolver(LabyrinthModel.LabyrinthModelAssembly.Assembly));
        public TaskScheduler Scheduler;
        private GraphicsDeviceManager _Graphics;
        public SpriteBatch SpriteBatch;
        public SpriteFont Font, EditorFont;
        public StringTable Strings;
        public StringTable PCStrings;
        public StringTable GamepadStrings;
        public Dictionary<string, TileSet> Tilesets = new Dictionary<string, TileSet>();
        public Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        public ImageSet TextImages;
        public ImageSet HUDImages;
        public ImageSet ParticleImages;
        public ImageSet AbilityImages;
        public ImageSet ChapterImages;
        public ImageSet Portraits;
        public InputControls InputControls;
        public Camera Camera;
        public Aram Aram;
        public Kimiya Kimiya;
        public PlayerState PlayerState = new PlayerState();
        public PlayerController PlayerController;
        public Texture2D Crosshair, Hook, ChainLink, Dot;
        public Texture2D Potion;
        public Texture2D Fleur;
        public Texture2D Check;
        public Texture2D Logo;
        public Texture2D Backdrop;
        public Texture2D Glimmer;
        public Level Level;
        public RuntimeLevel RuntimeLevel;
        public Framework.AudioManager Audio;
        public Framework.AudioEventManager AudioEvents;
        public ContentLoader ContentLoader;
        public TextureAndContentLoader TextureAndContentLoader;
        public EventOverlay EventOverlay;
        public ProfilerOverlay ProfilerOverlay;
        public Framework.Profiler Profiler;
        public ProfileTokens Tokens;
        public Random RNG;
        public DrawFlags GlobalDrawFlags = DrawFlags.World;
        public int? DebugTileLayer;
        public GeometryLayer? DebugGeometryLayer;
        public bool ShowHUD = true;
        public bool ShowParticles = true;
        public bool ShowTitleSafeArea;
        public EventBus EventBus = new EventBus();
        private ParticleSystem
            SmokeParticles, SparkParticles, 
            SprayParticles,
            SparkleParticles,
            HitParticles,
            GlintParticles,
            RingParticles;
        private ParticleSystem[] ParticleSystems;
        public Dictionary<int, ParticleGroup> ParticleGroups = new Dictionary<int, ParticleGroup>();
        private Effect _WorldSpaceGeomEffect, _ScreenSpaceGeomEffect, 
            _WorldSpaceTexturedEffect, _ScreenSpaceTexturedEffect,
            _ParticleEffect;
        private VertexDeclaration _GeomDecl;
        private VertexDeclaration _TexturedGeomDecl;
        private Matrix _SpriteBatchMatrix, _ProjectionMatrix;
        /// <summary>
        /// A coroutine factory queued by input listeners (for example, asset reloading), so the
        /// work runs at a later point instead of inside the input callback.
        /// </summary>
        private Func<IEnumerator<object>> _PendingAction;
        private ProgressSpinner _Progress;
        private SafeGamerServicesComponent _GamerServices;
        public GameSettings Settings = new GameSettings();
        /// <summary>
        /// Game clock kept separate from wall time; the Time property and the event reporter both
        /// read from it.
        /// </summary>
        public MockTimeProvider GameTime = new MockTimeProvider();
        public ExpressionCompiler ExpressionCompiler;
        private StorageDevice _StorageDevice;
        private ParticleMotionResolver _ParticleResolver = new ParticleMotionResolver();
        protected Framework.ProfileSnapshot _CurrentProfileSnapshot;
        private bool _Paused;
        public long TotalFrames = 0;
        private float _ScreenDarkness, _ScreenBlurFactor;
        public Vector2 MenuAlignment = new Vector2(0.5f, 0.5f);
        public Vector2 MessageAlignment = new Vector2(0.5f, 0.5f);
        private ScreenFader _ActiveFade;
        private Rectangle _ScissorRectangle;
        /// <summary>
        /// Set when the power status reports that the machine is not charging. ShouldFrameSkip ORs
        /// it with the user's FrameSkip setting.
        /// </summary>
        protected bool _ForceFrameSkip = false;
        private string _EditedContentPath;

        public Editor Editor;
        public ConstantEditor ConstantEditor;
        public Framework.EventReporter EventReporter;
        public GameDataReporter DataReporter;

        public Framework.AchievementTracker AchievementTracker;

        public List<ICameraController> CameraStack = new List<ICameraController>();
        private List<LookAtItem> CameraLookAtQueue = new List<LookAtItem>();

        private Labyrinth.Framework.WorkerThread _DrawThread;
        public MaterialSet Materials;
        public Labyrinth.Render.RenderManager RenderManager;
        public Labyrinth.Render.Frame PendingFrame;
        public FrameData PendingFrameData = new FrameData();
        protected Labyrinth.Render.Frame _FrameToDraw;

        protected string _BatchOutputDirectory = @"C:\frames\";
        public int ViewportWidth;
        public int ViewportHeight;
        public float ActualViewportWidth;
        public float ActualViewportHeight;
        public float ViewportScale = 1.0f;
        public bool UseThreadedDraw = true;

        protected int _DrawDepth = 0;
        /// <summary>
        /// These two locks guard graphics resources. The device reset handlers take both for the
        /// length of a reset, and Dispose takes the create lock before disposing the content
        /// loader.
        /// </summary>
        public object CreateResourceLock = new object();
        public object UseResourceLock = new object(); 
        private bool _DeviceLost;

        /// <summary>
        /// Reflection handle for the device's non-public IsDeviceLost property, looked up lazily by
        /// CheckGraphicsDeviceLost.
        /// </summary>
        private PropertyInfo _IsDeviceLost;

        internal Func<ImageKey, ImageRef> _GetTextImage;
        internal Func<string, Vector2> _MeasureText;

        /// <summary>
        /// Tunable constants for physics, level fades and edge glow; Constant&lt;float&gt; is
        /// assigned directly from float literals.
        /// </summary>
        public static Constant<float>
            AirFrictionFactor = 1.7f,
            FallAcceleration = 850f,
            LedgeHeightFudgeFactor = 8f,
            MaximumObjectVelocity = 300f,
            MaxStandCorrection = 60f,
            MinFallHeight = 32f,
            StandingSearchDistance = 12,
            RidingSearchDistance = 50f,
            LevelTransitionFadeOutTime = 1.5f,
            LevelTransitionFadeInTime = 0.5f,
            EdgeGlowDistanceThreshold = 64f,
            EdgeGlowDistanceRamp = 32f;

        public bool GameRunning {
            get {
                return this.RuntimeLevel != null;
            }
        }

        // Makes a value appear progressively brighter as you get closer to Aram
        public float GetEdgeGlowAlpha (Vector2 center) {
            // A missing level, player list or Aram gives zero glow instead of an exception.
            if (this.RuntimeLevel == null)
                return 0;
            if (this.RuntimeLevel.Players == null)
                return 0;
            if (this.RuntimeLevel.Players.Aram == null)
                return 0;

            var distance = (center - this.RuntimeLevel.Players.Aram.Position).Length();

            if (distance > EdgeGlowDistanceThreshold)
                return 0;

            // With the defaults (threshold 64, ramp 32) this is 32: at a distance of 32 or less
            // the alpha is 1, at 48 it is 1 - (48-32)/32 = 0.5, and past 64 it is 0.
            var minDistance = ((float)EdgeGlowDistanceThreshold) - EdgeGlowDistanceRamp;

            return 1 - Arithmetic.Clamp((distance - minDistance) / EdgeGlowDistanceRamp, 0, 1);
        }
        /// <summary>
        /// Selectable resolutions indexed by Settings.DesiredDisplayResolution; ApplySettings falls
        /// back to index 3 (1280x720) when the index is out of range.
        /// </summary>
        public readonly DisplayResolution[] DisplayResolutions = {
            new DisplayResolution {
                Width = 640,
                Height = 480
            },
            new DisplayResolution {
                Width = 800,
                Height = 600
            },
            new DisplayResolution {
                Width = 1024,
                Height = 600
            },
            new DisplayResolution {
                Width = 1280,
                Height = 720
            },
            new DisplayResolution {
                Width = 1920,
                Height = 1080
            }
        };
        protected bool _BatchMode = false;

        public bool BatchMode {
            get {
                return _BatchMode;
            }

            set {
                // The device is only reconfigured on the false-to-true change: vsync off, applied
                // at once, and variable time step. Setting the flag back to false only clears the
                // flag; vsync and the time step stay as they are.
                if (!_BatchMode) {
                    if (value) {
                        _Graphics.SynchronizeWithVerticalRetrace = false;
                        _Graphics.ApplyChanges();
                        IsFixedTimeStep = false;
                    }
                }

                _BatchMode = value;
            }
        }

        public Game()
            : base() {

            RNG = new Random();
            this.InputControls = new InputControls(EventBus);

            // Shared, thread-safe scheduler; menus, the progress spinner and listeners start their
            // coroutines on it.
            Scheduler = new TaskScheduler(JobQueue.ThreadSafe(TimeSpan.FromSeconds(5)));

            _Graphics = new Squared.Game.PerfHUDDeviceManager(this);

            Content.RootDirectory = "Content";
            // These are preferences only; they take effect when the device is created, which
            // happens after the constructor.
            _Graphics.PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8;
            _Graphics.PreferredBackBufferFormat = SurfaceFormat.Bgr32;
            _Graphics.PreferredBackBufferWidth = 1280;
            _Graphics.PreferredBackBufferHeight = 720;
            _Graphics.PreferMultiSampling = false;
            _Graphics.IsFullScreen = false;
            _Graphics.SynchronizeWithVerticalRetrace = true; // Pin us to the desktop refresh cycle to avoid tearing

            // Hooked before the device exists so that creation and every later reset go through
            // these handlers.
            _Graphics.PreparingDeviceSettings += _Graphics_PreparingDeviceSettings;
            _Graphics.DeviceCreated += _Graphics_DeviceCreated;
            _Graphics.DeviceReset += _Graphics_DeviceReset;
            _Graphics.DeviceResetting += _Graphics_DeviceResetting;

            // The player camera controller is the base entry of the camera stack.
            CameraStack.Add(new PlayerCameraController {Game = this});
            PlayerController = new PlayerController(this);

            _GamerServices = new SafeGamerServicesComponent(this);
            Components.Add(_GamerServices);

            _Progress = new ProgressSpinner(this);
            // The spinner loads its content as a background task, so construction continues
            // without waiting for it.
            Scheduler.Start(_Progress.LoadContentTask(), TaskExecutionPolicy.RunAsBackgroundTask);

            // Builds the audio settings path from Content.RootDirectory, so RootDirectory must be
            // set before this line.
            Audio = new Labyrinth.Framework.AudioManager(
                this, Content.RootDirectory + "\\audio.xgs"
            );
            AudioEvents = new Labyrinth.Framework.AudioEventManager(this);
            AudioEvents.Initialize();
            
            EventOverlay = new EventOverlay(this);
            Profiler = new Labyrinth.Framework.Profiler(Squared.Util.Time.DefaultTimeProvider);
            Tokens = new ProfileTokens(Profiler);
            ProfilerOverlay = new ProfilerOverlay(this);

            // Caches the text methods as delegates, so repeated calls don't allocate new delegate
            // objects.
            _GetTextImage = GetTextImage;
            _MeasureText = MeasureText;

            ConstantManager.Initialize(); // Ensure all constants are registered
            AchievementTracker = new Framework.AchievementTracker(this);
            // Needs GameTime and the achievement tracker, so the tracker is created first.
            EventReporter = new Framework.EventReporter(null, null, GameTime, AchievementTracker);
            DataReporter = new GameDataReporter(this);

            Exiting += OnExit;
            // A "NewGame" broadcast swaps in a fresh PlayerState, dropping all previous player
            // progress.
            EventBus.Subscribe(this, "NewGame", (e) => OnNewGame());

            // The worker thread runs ThreadedDraw at above-normal priority. ApplySettings and
            // Dispose wait on it before touching the device.
            this._DrawThread = new Framework.WorkerThread(ThreadedDraw, System.Threading.ThreadPriority.AboveNormal);
        }

        protected void OnExit(object sender, EventArgs e) {
            DataReporter.Dispose();
        }

        protected void OnNewGame() {
            this.PlayerState = new PlayerState();
        }

        private void _Graphics_DeviceCreated(object sender, EventArgs e) {
            Console.WriteLine("Device created");

            // Subscribed here because the GraphicsDevice instance exists only after creation.
            _Graphics.GraphicsDevice.DeviceLost += GraphicsDevice_DeviceLost;
        }

        private void GraphicsDevice_DeviceLost(object sender, EventArgs e) {
            Console.WriteLine("Device lost");
        }

        private void _Graphics_DeviceResetting(object sender, EventArgs e) {
            Console.WriteLine("Device resetting");

            // EndDraw checks the device again and clears this flag once it is back.
            _DeviceLost = true;

            // The locks are taken create-first, then use, and DeviceReset releases them in reverse
            // order. Any code that locks them between these two events blocks until the reset
            // completes.
            System.Threading.Monitor.Enter(CreateResourceLock);
            System.Threading.Monitor.Enter(UseResourceLock);
        }

        private void _Graphics_DeviceReset(object sender, EventArgs e) {
            Console.WriteLine("Device reset");

            System.Threading.Monitor.Exit(UseResourceLock);
            System.Threading.Monitor.Exit(CreateResourceLock);
        }

        private void _Graphics_PreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs e) {
            var pp = e.GraphicsDeviceInformation.PresentationParameters;
            var caps = e.GraphicsDeviceInformation.Adapter.GetCapabilities(e.GraphicsDeviceInformation.DeviceType);

            // With vsync and frame skip, one back buffer with a Copy swap is used; with vsync and
            // no frame skip, two buffers with Discard. Without vsync, one buffer is presented
            // immediately.
            if (_Graphics.SynchronizeWithVerticalRetrace) {
                pp.PresentationInterval = PresentInterval.One;
                if (ShouldFrameSkip) {
                    pp.BackBufferCount = 1;
                    pp.SwapEffect = SwapEffect.Copy;
                } else {
                    pp.BackBufferCount = 2;
                    pp.SwapEffect = SwapEffect.Discard;
                }
            } else {
                pp.BackBufferCount = 1;
                pp.PresentationInterval = PresentInterval.Immediate;
                pp.SwapEffect = SwapEffect.Discard;
            }

            // The DisableFramerateLimit setting overrides whichever presentation interval was
            // chosen above.
            if (Settings.DisableFramerateLimit)
                pp.PresentationInterval = PresentInterval.Immediate;
        }

        private bool CheckGraphicsDeviceLost () {
            // A missing manager or device counts as lost, so callers skip drawing before the
            // device exists.
            if (_Graphics == null)
                return true;
            if (_Graphics.GraphicsDevice == null)
                return true;

            var gd = _Graphics.GraphicsDevice;

            // The property lookup is cached after the first success. If the device type has no
            // such property, the field stays null, the lookup repeats each call, and the method
            // reports "not lost".
            if (_IsDeviceLost == null)
                _IsDeviceLost = gd.GetType().GetProperty("IsDeviceLost", BindingFlags.NonPublic | BindingFlags.Instance);

            var isLost = false;

            if (_IsDeviceLost != null)
                isLost = (bool)_IsDeviceLost.GetValue(gd, null);

            return isLost;
        }

        public float Time {
            get {
                return (float)GameTime.Seconds;
            }
        }

        protected override void Initialize() {
            // base.Initialize runs first so the graphics device exists before RenderManager is
            // built from it.
            base.Initialize();

            InputControls.ToggleFullscreen.AddListener(ToggleFullscreenListener);
            Audio.Initialize();
            RenderManager = new Labyrinth.Render.RenderManager(_Graphics.GraphicsDevice);
            Camera = new Camera();

            UpdateViewportAttributes();

            // This handler is added after the constructor's DeviceReset handler, so it runs after
            // the resource locks are released and recomputes viewport sizes for the new back
            // buffer.
            _Graphics.DeviceReset += (s, e) => {
                UpdateViewportAttributes();
            };

            EventBus.Subscribe(EventBus.Categories["Power"], "IsChargingChanged", OnChargeStatusChange);
        }

        protected void OnChargeStatusChange(Squared.Util.Event.EventInfo e) {
            // The event argument is the new charging state: unplugged turns forced frame skip on,
            // plugged in turns it off.
            var isCharging = (bool)e.Arguments;
            var newFrameSkip = !isCharging;

            // ApplySettings runs only when the forced state actually changes, so repeated
            // identical power events don't reconfigure the device.
            if (newFrameSkip != _ForceFrameSkip) {
                _ForceFrameSkip = newFrameSkip;

                ApplySettings();
            }
        }

        internal void ResetCameraBounds() {
            SetCameraBounds(0, 0, ViewportWidth, ViewportHeight);
        }

        public TileInfo ResolveTile(string tileId) {
            if (tileId == null)
                return null;

            // Ids have the form "set\tile" with exactly one backslash. For example, "Cave\Wall"
            // looks up tile "Wall" in tileset "Cave", while "a\b\c" or "Wall" returns null.
            string[] idparts = tileId.Split('\\');
            if (idparts.Length != 2)
                return null;

            TileSet set = null;
            
            // An unknown tileset or tile name returns null instead of throwing.
            if (!Tilesets.TryGetValue(idparts[0], out set))
                return null;

            TileInfo info;
            if (!set.Tiles.TryGetValue(idparts[1], out info))
                return null;

            return info;
        }

        protected string TaskErrorToString(Exception ex) {
            // Unwraps scheduler and future wrapper exceptions to reach the one that was actually
            // thrown. It stops at the first non-wrapper exception or at a wrapper with no inner
            // exception.
            while (
                (ex is TaskException) ||
                (ex is FutureException) ||
                (ex is FutureHandlerException)
            ) {
                if (ex.InnerException == null)
                    break;

                ex = ex.InnerException;
            }

            // The result is at most 10 lines, each passed through TruncateString with a limit of
            // 128.
            var lines = ex.ToString().Split('\n');

            return string.Join("\n",
                (from line in lines select TruncateString(line, 128)).Take(10).ToArray()
            );
        }

        protected string TruncateString(string text, int maxLength) {
            // Text shorter than maxLength is returned as is. Otherwise the result is the first
            // maxLength-6 characters, "...", and the last 3 characters; a 200-character line with
            // maxLength 128 becomes 122 + 3 + 3 = 128 characters.
            if (text.Length < maxLength)
                return text;

            return
                text.Substring(0, Math.Max(0, maxLength - 6)) + "..." +
                text.Substring(text.Length - 3, 3);
        }

        protected IEnumerator<object> WaitForGuideHidden() {
            // A single wait object is reused for every step while the guide remains visible.
            var wait = new WaitForNextStep();

            while (PluggableGuide.IsVisible) {
                yield return wait;
            }
        }

        protected override void Dispose (bool disposing) {
            // The draw thread is drained and stopped before content and the device are torn down,
            // since it may still be using them.
            _DrawThread.WaitForPendingWork();
            _DrawThread.Dispose();

            lock (CreateResourceLock)
                ContentLoader.Dispose();

            base.Dispose(disposing);

            Console.WriteLine("Saving event data...");

            // A failure to save event data is logged and ignored so shutdown still reports events
            // and disposes the scheduler. UnloadContent has disposed Scheduler, so the save runs
            // on a scheduler of its own.
            try {
                var scheduler = new TaskScheduler();
                scheduler.WaitFor(scheduler.Start(AchievementTracker.SaveEventData()));
            } catch {
                Console.WriteLine("Failed to save event data.");
            }

            Console.WriteLine("Reporting final events...");

            // Waits up to 5000 for outstanding reports before the reporter is disposed, then the
            // main scheduler is disposed last.
            EventReporter.WaitAndDispose(5000);
            Scheduler.Dispose();
        }

        protected bool DebugMenuListener(
            InputControl c, InputEvent e
        ) {
            // Opens only on a press while the game is not paused, so a menu can't open on top of
            // another. Returning true marks the event as handled.
            if (e.Type == InputEventType.Press && !Paused) {
                Scheduler.Start(ShowDebugMenu(), TaskExecutionPolicy.RunAsBackgroundTask);
                return true;
            }

            return false;
        }

        protected bool PauseMenuListener(
            InputControl c, InputEvent e
        ) {
            if (e.Type == InputEventType.Press && !Paused) {
                Scheduler.Start(ShowPauseMenu(), TaskExecutionPolicy.RunAsBackgroundTask);
                return true;
            }

            return false;
        }

        protected bool ToggleFullscreenListener(
            InputControl c, InputEvent e
        ) {
            // Returns true for every event, so releases are consumed too, but only a press toggles
            // fullscreen.
            if (e.Type == InputEventType.Press) {
                ToggleFullscreen();
            }

            return true;
        }

        protected bool ReloadAssetsListener(
            InputControl c, InputEvent e
        ) {
            if (e.Type == InputEventType.Press) {
                // Reloading is queued through _PendingAction instead of being run inside the input
                // callback.
                _PendingAction = ReloadAssets;
                return true;
            }

            return false;
        }

        public void AttachEventHandlers() {
            // Detach must mirror this exactly. The fullscreen listener is attached separately in
            // Initialize and is not part of this pair.
            PlayerController.AttachEventHandlers(InputControls);
            InputControls.Menu.AddListener(PauseMenuListener);
            InputControls.ShowDebugMenu.AddListener(DebugMenuListener);
        }

        public void DetachEventHandlers() {
            PlayerController.DetachEventHandlers(InputControls);

            InputControls.Menu.RemoveListener(PauseMenuListener);
            InputControls.ShowDebugMenu.RemoveListener(DebugMenuListener);
        }

        public void ToggleVerticalSync() {
            // Each toggle flips the stored setting and then pushes every setting to the device
            // through ApplySettings.
            Settings.VerticalSync = !Settings.VerticalSync;
            ApplySettings();
        }

        public void ToggleFrameSkip() {
            Settings.FrameSkip = !Settings.FrameSkip;
            ApplySettings();
        }

        public void ToggleFullscreen() {
            Settings.FullScreen = !Settings.FullScreen;
            ApplySettings();
        }

        public void SetVerticalSync(bool state) {
            // These setters only change the device manager's preferred values; they are compared
            // first so unchanged values are not reassigned.
            if (_Graphics.SynchronizeWithVerticalRetrace != state) {
                _Graphics.SynchronizeWithVerticalRetrace = state;
            }
        }

        public void SetFullScreen(bool state) {
            _Graphics.IsFullScreen = state;
        }

        public void SetMultisampling(bool state) {
            _Graphics.PreferMultiSampling = state;
        }

        public void SetDisplayResolution(int width, int height) {
            if (_Graphics.PreferredBackBufferWidth != width) {
                _Graphics.PreferredBackBufferWidth = width;
            }

            if (_Graphics.PreferredBackBufferHeight != height) {
                _Graphics.PreferredBackBufferHeight = height;
            }
        }

        public bool FindObstruction(
            Vector2 start, Vector2 end,
            ref ICollidable obstructingObject,
            ICollidable ignoreObject
        ) {
            // Line-of-sight query along the segment. ignoreObject lets the caller leave out
            // itself, and obstructingObject is overwritten with the hit, or with null when the
            // path is clear.
            var checker = new LineObstructionChecker {
                start = start,
                end = end,
                ignoreObject = ignoreObject,
            };

            obstructingObject = RuntimeLevel.ObstructionTest(checker, ObstructionFlags.All);

            return obstructingObject != null;
        }

        public bool ResolveMotion(
            Vector2 start, Vector2 end, ref Vector2 result,
            ICollidable ignoreObject, out Vector2 surfaceNormal
        ) {
            // The checker is seeded with the caller's incoming result and the normalized travel
            // direction. After the level test, the resolved position and surface normal are copied
            // back out.
            var checker = new PointMotionResolver {
                start = start,
                end = end,
                result = result,
                ignoreObject = ignoreObject,
                direction = Vector2.Normalize(end - start)
            };

            var obstructingObject = RuntimeLevel.ObstructionTest(checker, ObstructionFlags.All);
            result = checker.result;
            surfaceNormal = checker.surfaceNormal;

            return (obstructingObject != null);
        }

        public Future ShowMessage(string text, MessageStyle style) {
            // The returned future completes when the message's OnClose callback fires. The message
            // is added to Components, so it updates and draws with the game.
            var f = new Future();
            var m = new Message(this, new ExtendedString(text), style) {
                OnClose = () => {
                    f.Complete();
                }
            };
            Components.Add(m);
            return f;
        }

        public Future ShowMessage(ExtendedString text, MessageStyle style) {
            var f = new Future();
            var m = new Message(this, text, style) {
                OnClose = () => {
                    f.Complete();
                }
            };
            Components.Add(m);
            return f;
        }

        public Future ShowMessage(ExtendedString[] pages, MessageStyle style) {
            var f = new Future();
            var m = new Message(this, pages, style) {
                OnClose = () => {
                    f.Complete();
                }
            };
            Components.Add(m);
            return f;
        }

        /// <summary>
        /// Open a dialogue box with the specified key in the string table.
        /// Dispose of the resulting dialogue object when you are done with it.
        /// </summary>
        /// <param name="stringTableKey">Section in the string table to look up</param>
        /// <returns>A Dialogue object, or null if no section with that key exists</returns>
        public Dialogue OpenDialogueBox(string stringTableKey) {
            var strings = GetString(stringTableKey);
            if (strings == null)
                return null;

            // The dialogue is built from every page of the string table section and added as a
            // component, so it shows right away.
            var dlg = new Dialogue(this, strings.Pages);
            Components.Add(dlg);

            return dlg;
        }

        public SignalFuture ShowDialogue(string stringTableKey) {
            var dlg = OpenDialogueBox(stringTableKey);
            var f = new SignalFuture();
            // The game stays paused while the dialogue is open; closing it unpauses and then
            // signals the future.
            Paused = true;
            dlg.OnClose = () => {
                Paused = false;
                f.Complete();
            };
            return f;
        }

        public bool StorageDeviceIsValid {
            get {
                // A device counts as valid only when it exists and is still connected.
                return (_StorageDevice != null) && (_StorageDevice.IsConnected);
            }
        }

        protected void ApplySettings () {
            Audio.SoundVolume = Settings.SoundVolume;
            Audio.MusicVolume = Settings.MusicVolume;

            // A stored index outside DisplayResolutions, for example from an old settings file, is
            // reset to 3 (1280x720).
            if ((Settings.DesiredDisplayResolution < 0) || (Settings.DesiredDisplayResolution >= DisplayResolutions.Length))
                Settings.DesiredDisplayResolution = 3;

            // Waits for the draw thread to finish its pending work so the device isn't
            // reconfigured in the middle of a frame.
            if (UseThreadedDraw)
                _DrawThread.WaitForPendingWork();

            var res = DisplayResolutions[Settings.DesiredDisplayResolution];
            SetDisplayResolution(res.Width, res.Height);
            SetFullScreen(Settings.FullScreen);
            SetVerticalSync(Settings.VerticalSync);

            // Math.Floor gives whole milliseconds: 1000/30 becomes 33 ms when frame skipping and
            // 1000/60 becomes 16 ms otherwise.
            if (ShouldFrameSkip)
                TargetElapsedTime = TimeSpan.FromMilliseconds(Math.Floor(1000.0 / 30.0));
            else
                TargetElapsedTime = TimeSpan.FromMilliseconds(Math.Floor(1000.0 / 60.0));
        }

        protected bool ShouldFrameSkip {
            get {
                // True when the user chose frame skip or when the power status forced it.
                return Settings.FrameSkip || _ForceFrameSkip;
            }
        }

        protected IEnumerator<object> LoadFromStorage<T>(string containerName, string filename) {
            Future<StorageContainer> fContainer;
            // Runs the container lookup as a nested task and waits for its future before going on.
            yield return GetStorageContainer(containerName).Run(out fContainer);

            // Without a device or container there is nothing to load, and the result is null.
            if (fContainer.Result == null) {
                yield return new Result(null);
                yield break;
            }

            // The container is disposed when the using block ends, after the loaded value has been
            // yielded as the coroutine's result.
            using (var container = fContainer.Result) {
                Future<T> f;
                yield return Storage.LoadFromStorage<T>(container, filename).Run(out f);
                yield return new Result(f.Result);
            }
        }

        public Finally Pause() {
            // "Paused" is broadcast only when the game goes from running to paused, so nested
            // pauses don't send duplicate events.
            if (!Paused)
                EventBus.Broadcast(this, "Paused");
            Paused = true;
            // The first returned Finally to run clears Paused for every caller and sends
            // "Unpaused" only if the game was still paused.
            return Finally.Do(() => {
                if (Paused) 
                    EventBus.Broadcast(this, "Unpaused");
                Paused = false;
            });
        }

        protected Finally ShowPicture(Texture2D image, Vector2 alignment) {
            // Centers the picture at the viewport size scaled by the alignment; (0.5, 0.5) on
            // 1280x720 gives (640, 360).
            var pic = new Picture(this, image) {
                Center = new Vector2(ViewportWidth, ViewportHeight) * alignment
            };
            pic.Show();

            return Finally.Do(() => { pic.Hide(); });
        }

        protected Finally ShowProgress() {
            _Progress.Show();

            // Disposing the returned Finally hides the spinner, so a using block keeps it visible
            // exactly as long as the block runs.
            return Finally.Do(() => { _Progress.Hide(); });
        }
    }
}
