// Stand-in for XNA 3.1's GraphicsDeviceManager (Microsoft.Xna.Framework): makes the stand-in device and sizes the game's window.
using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework {
    public class GraphicsDeviceInformation {
        public GraphicsAdapter Adapter { get; set; }
        public DeviceType DeviceType { get; set; }
        public PresentationParameters PresentationParameters { get; set; }
    }

    public class PreparingDeviceSettingsEventArgs : EventArgs {
        public GraphicsDeviceInformation GraphicsDeviceInformation { get; private set; }

        internal PreparingDeviceSettingsEventArgs (GraphicsDeviceInformation graphicsDeviceInformation) {
            GraphicsDeviceInformation = graphicsDeviceInformation;
        }
    }

    // ApplyChanges resets the device (DeviceResetting, DeviceReset) only when a preferred setting changed since the last apply.
    public class GraphicsDeviceManager : IDisposable {
        private readonly Game _Game;
        private GraphicsDevice _Device;
        private string _Applied;

        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public SurfaceFormat PreferredBackBufferFormat { get; set; }
        public DepthFormat PreferredDepthStencilFormat { get; set; }
        public bool PreferMultiSampling { get; set; }
        public bool IsFullScreen { get; set; }
        public bool SynchronizeWithVerticalRetrace { get; set; }

        public event EventHandler DeviceCreated, DeviceReset, DeviceResetting;
        public event EventHandler<PreparingDeviceSettingsEventArgs> PreparingDeviceSettings;

        public GraphicsDeviceManager (Game game) {
            if (game == null)
                throw new ArgumentNullException("game");
            if (game.Services.GetService(typeof(GraphicsDeviceManager)) != null)
                throw new ArgumentException("A graphics device manager is already registered.");
            _Game = game;
            PreferredBackBufferWidth = 800;
            PreferredBackBufferHeight = 600;
            PreferredBackBufferFormat = SurfaceFormat.Color;
            PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8;
            SynchronizeWithVerticalRetrace = true;
            // Registers under the class itself, while XNA registers the manager as
            // IGraphicsDeviceManager and IGraphicsDeviceService.
            game.Services.AddService(typeof(GraphicsDeviceManager), this);
        }

        public GraphicsDevice GraphicsDevice {
            get { return _Device; }
        }

        private string Settings {
            get {
                return String.Join(",", PreferredBackBufferWidth, PreferredBackBufferHeight, PreferredBackBufferFormat,
                    PreferredDepthStencilFormat, PreferMultiSampling, IsFullScreen, SynchronizeWithVerticalRetrace);
            }
        }

        private GraphicsDeviceInformation PrepareDevice () {
            // PreferredDepthStencilFormat and PreferMultiSampling are left out of these parameters
            // and only take part in the change check, while XNA builds the depth buffer and
            // multisampling from them.
            var info = new GraphicsDeviceInformation {
                Adapter = GraphicsAdapter.DefaultAdapter,
                DeviceType = DeviceType.Hardware,
                PresentationParameters = new PresentationParameters {
                    BackBufferWidth = PreferredBackBufferWidth,
                    BackBufferHeight = PreferredBackBufferHeight,
                    BackBufferFormat = PreferredBackBufferFormat,
                    BackBufferCount = 1,
                    PresentationInterval = SynchronizeWithVerticalRetrace ? PresentInterval.One : PresentInterval.Immediate,
                    SwapEffect = SwapEffect.Discard
                }
            };
            if (PreparingDeviceSettings != null)
                PreparingDeviceSettings(this, new PreparingDeviceSettingsEventArgs(info));
            _Applied = Settings;

            var form = _Game.Window.Form;
            // Full screen is a borderless maximized window here, not a display mode change as in
            // XNA.
            if (IsFullScreen) {
                form.FormBorderStyle = FormBorderStyle.None;
                form.WindowState = FormWindowState.Maximized;
            } else {
                form.WindowState = FormWindowState.Normal;
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.ClientSize = new System.Drawing.Size(PreferredBackBufferWidth, PreferredBackBufferHeight);
            }
            return info;
        }

        internal void CreateDevice () {
            var info = PrepareDevice();
            _Device = new GraphicsDevice(info.PresentationParameters);
            if (DeviceCreated != null)
                DeviceCreated(this, EventArgs.Empty);
        }

        public void ApplyChanges () {
            if (_Device == null) {
                CreateDevice();
                return;
            }
            if (Settings == _Applied)
                return;
            var info = PrepareDevice();
            if (DeviceResetting != null)
                DeviceResetting(this, EventArgs.Empty);
            _Device.Reset(info.PresentationParameters);
            if (DeviceReset != null)
                DeviceReset(this, EventArgs.Empty);
        }

        public void Dispose () {
            // Only drops the device reference, while XNA's manager disposes its graphics device
            // here.
            _Device = null;
        }
    }
}
