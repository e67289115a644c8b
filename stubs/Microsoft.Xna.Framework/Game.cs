// Stand-in for XNA 3.1's Game, GameTime, GameWindow and components (Microsoft.Xna.Framework): a real loop in a WinForms window.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework {
    /// <summary>
    /// Runs an XNA-style game loop in a WinForms window: Game owns the components, services and
    /// window, starts on the first Run or Tick, and hands each frame's GameTime to enabled
    /// updateables and then visible drawables in order. GameTime carries only ElapsedGameTime here,
    /// unlike XNA's, which also has total and real times.
    /// </summary>
    public class GameTime {
        public TimeSpan ElapsedGameTime { get; private set; }

        public GameTime () {
        }

        internal GameTime (TimeSpan elapsedGameTime) {
            ElapsedGameTime = elapsedGameTime;
        }
    }

    public interface IGameComponent {
        void Initialize ();
    }

    public interface IUpdateable {
        bool Enabled { get; }
        int UpdateOrder { get; }
        event EventHandler EnabledChanged;
        event EventHandler UpdateOrderChanged;
        void Update (GameTime gameTime);
    }

    public interface IDrawable {
        int DrawOrder { get; }
        bool Visible { get; }
        event EventHandler DrawOrderChanged;
        event EventHandler VisibleChanged;
        void Draw (GameTime gameTime);
    }

    public class GameComponent : IGameComponent, IUpdateable, IDisposable {
        private bool _Enabled = true;

        public Game Game { get; private set; }
#pragma warning disable 67
        public event EventHandler EnabledChanged, UpdateOrderChanged;
#pragma warning restore 67

        public GameComponent (Game game) {
            Game = game;
        }

        public bool Enabled {
            get { return _Enabled; }
            set {
                if (_Enabled == value)
                    return;
                _Enabled = value;
                if (EnabledChanged != null)
                    EnabledChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Always 0 with no setter in this stub, and UpdateOrderChanged is never raised; in XNA the
        /// order is settable and raises that event. So here every updateable ties and runs in
        /// collection order.
        /// </summary>
        public int UpdateOrder {
            get { return 0; }
        }

        public virtual void Initialize () {
        }

        public virtual void Update (GameTime gameTime) {
        }

        protected virtual void Dispose (bool disposing) {
            if (disposing && (Game != null))
                Game.Components.Remove(this);
        }

        public void Dispose () {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class DrawableGameComponent : GameComponent, IDrawable {
        private bool _Visible = true, _Loaded;
        private int _DrawOrder;

        public event EventHandler DrawOrderChanged, VisibleChanged;

        public DrawableGameComponent (Game game)
            : base(game) {
        }

        public bool Visible {
            get { return _Visible; }
            set {
                if (_Visible == value)
                    return;
                _Visible = value;
                if (VisibleChanged != null)
                    VisibleChanged(this, EventArgs.Empty);
            }
        }

        public int DrawOrder {
            get { return _DrawOrder; }
            set {
                if (_DrawOrder == value)
                    return;
                _DrawOrder = value;
                if (DrawOrderChanged != null)
                    DrawOrderChanged(this, EventArgs.Empty);
            }
        }

        public override void Initialize () {
            base.Initialize();
            if (!_Loaded) {
                _Loaded = true;
                LoadContent();
            }
        }

        protected virtual void LoadContent () {
        }

        protected virtual void UnloadContent () {
        }

        public virtual void Draw (GameTime gameTime) {
        }

        protected override void Dispose (bool disposing) {
            if (disposing && _Loaded) {
                _Loaded = false;
                UnloadContent();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class GameComponentCollection : Collection<IGameComponent> {
        /// <summary>
        /// Internal callbacks that Game sets stand in for XNA's public ComponentAdded and
        /// ComponentRemoved events, which this stub does not offer.
        /// </summary>
        internal Action<IGameComponent> Added, Removed;

        protected override void InsertItem (int index, IGameComponent item) {
            if (IndexOf(item) >= 0)
                throw new ArgumentException("Cannot add the same game component to a game component collection multiple times.");
            base.InsertItem(index, item);
            Added(item);
        }

        protected override void RemoveItem (int index) {
            var item = this[index];
            base.RemoveItem(index);
            Removed(item);
        }
    }

    public class GameServiceContainer : IServiceProvider {
        private readonly Dictionary<Type, object> _Services = new Dictionary<Type, object>();

        /// <summary>
        /// Internal here, while XNA's AddService is public, so code outside this assembly cannot
        /// register services.
        /// </summary>
        internal void AddService (Type type, object provider) {
            _Services.Add(type, provider);
        }

        public object GetService (Type type) {
            object result;
            _Services.TryGetValue(type, out result);
            return result;
        }
    }

    // Every key reaches KeyDown/KeyUp, arrows and Tab included.
    internal sealed class GameForm : Form {
        protected override bool IsInputKey (System.Windows.Forms.Keys keyData) {
            return true;
        }
    }

    public class GameWindow {
        internal readonly Form Form;

        internal GameWindow (Form form) {
            Form = form;
        }

        public IntPtr Handle {
            get { return Form.Handle; }
        }

        public Rectangle ClientBounds {
            get {
                var r = Form.RectangleToScreen(Form.ClientRectangle);
                return new Rectangle(r.X, r.Y, r.Width, r.Height);
            }
        }
    }

    // Run: Initialize, LoadContent, then frames (Update, BeginDraw, Draw, EndDraw) pumping the form's messages until
    // Exit or the window closes, then Exiting and UnloadContent. Tests may call Tick () instead of Run to step frames.
    public class Game : IDisposable {
        private readonly List<IGameComponent> _NotYetInitialized = new List<IGameComponent>();
        private readonly Stopwatch _Clock = new Stopwatch();
        private TimeSpan _LastTick;
        private bool _Started, _Initialized, _ExitRequested, _ShutDown, _IsActive = true;

        public GameComponentCollection Components { get; private set; }
        public GameServiceContainer Services { get; private set; }
        public ContentManager Content { get; private set; }
        public GameWindow Window { get; private set; }
        public bool IsFixedTimeStep { get; set; }
        public TimeSpan TargetElapsedTime { get; set; }

        public event EventHandler Exiting;

        public Game () {
            Components = new GameComponentCollection {
                Added = (c) => {
                    if (_Initialized)
                        c.Initialize();
                    else
                        _NotYetInitialized.Add(c);
                },
                Removed = (c) => _NotYetInitialized.Remove(c)
            };
            Services = new GameServiceContainer();
            Content = new ContentManager(Services);
            IsFixedTimeStep = true;
            TargetElapsedTime = TimeSpan.FromTicks(166667);

            var form = new GameForm { KeyPreview = true, ClientSize = new System.Drawing.Size(800, 600), Text = GetType().Assembly.GetName().Name };
            form.FormClosed += (s, e) => _ExitRequested = true;
            form.Activated += (s, e) => _IsActive = true;
            form.Deactivate += (s, e) => _IsActive = false;
            Keyboard.Attach(form);
            Mouse.Attach(form);
            Window = new GameWindow(form);
        }

        public bool IsActive {
            get { return _IsActive; }
        }

        public GraphicsDevice GraphicsDevice {
            get { return (Manager != null) ? Manager.GraphicsDevice : null; }
        }

        public void Run () {
            Start();
            while (!_ExitRequested) {
                Application.DoEvents();
                if (_ExitRequested)
                    break;
                if (IsFixedTimeStep) {
                    var wait = (_LastTick + TargetElapsedTime) - _Clock.Elapsed;
                    if (wait > TimeSpan.Zero)
                        Thread.Sleep(wait);
                }
                Tick();
            }
            Shutdown();
        }

        // One frame: Update, then BeginDraw / Draw / EndDraw. Starts the game (window, device, Initialize, LoadContent)
        // on the first call.
        public void Tick () {
            Start();
            var now = _Clock.Elapsed;
            // With a fixed step, every Tick reports TargetElapsedTime and runs exactly one Update.
            // XNA instead runs extra Updates to catch up when frames fall behind and sets
            // IsRunningSlowly.
            var elapsed = IsFixedTimeStep ? TargetElapsedTime : now - _LastTick;
            _LastTick = now;
            var gameTime = new GameTime(elapsed);

            Update(gameTime);
            if (_ExitRequested)
                return;
            if (BeginDraw()) {
                Draw(gameTime);
                EndDraw();
            }
        }

        private GraphicsDeviceManager Manager {
            get { return (GraphicsDeviceManager)Services.GetService(typeof(GraphicsDeviceManager)); }
        }

        private void Start () {
            if (_Started)
                return;
            _Started = true;
            if (Manager != null)
                Manager.CreateDevice();
            Window.Form.Show();
            Initialize();
            _Clock.Start();
        }

        private void Shutdown () {
            if (!_Started || _ShutDown)
                return;
            _ShutDown = true;
            if (Exiting != null)
                Exiting(this, EventArgs.Empty);
            UnloadContent();
        }

        public void Exit () {
            _ExitRequested = true;
        }

        protected virtual void Initialize () {
            while (_NotYetInitialized.Count > 0) {
                var component = _NotYetInitialized[0];
                _NotYetInitialized.RemoveAt(0);
                component.Initialize();
            }
            _Initialized = true;
            if (GraphicsDevice != null)
                LoadContent();
        }

        protected virtual void LoadContent () {
        }

        protected virtual void UnloadContent () {
        }

        protected virtual void Update (GameTime gameTime) {
            var updateables = Components.OfType<IUpdateable>().OrderBy((u) => u.UpdateOrder).ToArray();
            foreach (var u in updateables)
                if (u.Enabled)
                    u.Update(gameTime);
        }

        protected virtual bool BeginDraw () {
            return GraphicsDevice != null;
        }

        protected virtual void Draw (GameTime gameTime) {
            var drawables = Components.OfType<IDrawable>().OrderBy((d) => d.DrawOrder).ToArray();
            foreach (var d in drawables)
                if (d.Visible)
                    d.Draw(gameTime);
        }

        protected virtual void EndDraw () {
            GraphicsDevice.Present();
        }

        protected virtual void Dispose (bool disposing) {
            if (!disposing)
                return;
            Shutdown();
            foreach (var component in Components.ToArray()) {
                var disposable = component as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
            if (Manager != null)
                Manager.Dispose();
            Content.Dispose();
            Keyboard.Detach(Window.Form);
            Mouse.Detach(Window.Form);
            Window.Form.Dispose();
        }

        public void Dispose () {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
