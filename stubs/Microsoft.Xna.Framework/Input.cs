// Stand-in for XNA 3.1's input (Microsoft.Xna.Framework.Input): keyboard and mouse of the game's window; no gamepad is ever connected.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Xna.Framework.Input {
    // Values are the Windows virtual key codes, as in XNA; unnamed codes still come through as numbers.
    public enum Keys {
        Tab = 9, Enter = 13, Escape = 27, Space = 32,
        Left = 37, Up = 38, Right = 39, Down = 40,
        A = 65, C = 67, D = 68, E = 69, H = 72, J = 74, K = 75, L = 76, Q = 81, S = 83, W = 87, Y = 89, Z = 90,
        F6 = 117, F12 = 123,
        LeftShift = 160, LeftControl = 162, LeftAlt = 164, RightAlt = 165,
        OemTilde = 192
    }

    public enum ButtonState { Released, Pressed }

    [Flags]
    public enum Buttons {
        DPadUp = 1, DPadDown = 2, DPadLeft = 4, DPadRight = 8, Start = 16, Back = 32,
        LeftShoulder = 256, RightShoulder = 512, A = 4096, B = 8192, X = 16384, Y = 32768
    }

    public enum GamePadDeadZone { Circular = 1 }

    public struct KeyboardState {
        private readonly Keys[] _Pressed;

        internal KeyboardState (Keys[] keys) {
            _Pressed = keys;
        }

        public bool IsKeyDown (Keys key) {
            return (_Pressed != null) && (Array.IndexOf(_Pressed, key) >= 0);
        }
    }

    // PressedKeys is the live state of the game window's keys (KeyDown adds, KeyUp removes); tests may edit it.
    public static class Keyboard {
        public static readonly HashSet<Keys> PressedKeys = new HashSet<Keys>();

        public static KeyboardState GetState () {
            lock (PressedKeys)
                return new KeyboardState(PressedKeys.ToArray());
        }

        private static Keys Translate (KeyEventArgs e) {
            // Either Shift, Control or Alt key reads as the left one, while XNA tells RightShift,
            // RightControl and RightAlt apart.
            switch (e.KeyCode) {
                case System.Windows.Forms.Keys.ShiftKey:
                    return Keys.LeftShift;
                case System.Windows.Forms.Keys.ControlKey:
                    return Keys.LeftControl;
                case System.Windows.Forms.Keys.Menu:
                    return Keys.LeftAlt;
                default:
                    return (Keys)(int)e.KeyCode;
            }
        }

        private static void OnKeyDown (object sender, KeyEventArgs e) {
            lock (PressedKeys)
                PressedKeys.Add(Translate(e));
        }

        private static void OnKeyUp (object sender, KeyEventArgs e) {
            lock (PressedKeys)
                PressedKeys.Remove(Translate(e));
        }

        private static void OnDeactivate (object sender, EventArgs e) {
            lock (PressedKeys)
                PressedKeys.Clear();
        }

        internal static void Attach (Form form) {
            form.KeyDown += OnKeyDown;
            form.KeyUp += OnKeyUp;
            form.Deactivate += OnDeactivate;
        }

        internal static void Detach (Form form) {
            form.KeyDown -= OnKeyDown;
            form.KeyUp -= OnKeyUp;
            form.Deactivate -= OnDeactivate;
        }
    }

    public struct MouseState {
        public int X { get; private set; }
        public int Y { get; private set; }
        public int ScrollWheelValue { get; private set; }
        public ButtonState LeftButton { get; private set; }
        public ButtonState MiddleButton { get; private set; }
        public ButtonState RightButton { get; private set; }

        /// <summary>
        /// Has no XButton1 and XButton2 states, which XNA's MouseState and its constructor carry.
        /// </summary>
        public MouseState (int x, int y, int scrollWheel, ButtonState leftButton, ButtonState middleButton, ButtonState rightButton)
            : this() {
            X = x;
            Y = y;
            ScrollWheelValue = scrollWheel;
            LeftButton = leftButton;
            MiddleButton = middleButton;
            RightButton = rightButton;
        }
    }

    // Current is the live state of the mouse's buttons and wheel over the game window; tests may assign it. The
    // position, as XNA reads it, is where the cursor is now, in the window's client coordinates.
    public static class Mouse {
        public static MouseState Current;
        private static Form _Form;

        public static MouseState GetState () {
            var state = Current;
            if (_Form == null)
                return state;
            var position = _Form.PointToClient(Cursor.Position);
            return new MouseState(position.X, position.Y, state.ScrollWheelValue, state.LeftButton, state.MiddleButton, state.RightButton);
        }

        private static MouseButtons _Buttons;

        private static ButtonState Button (MouseButtons button) {
            return ((_Buttons & button) == button) ? ButtonState.Pressed : ButtonState.Released;
        }

        private static void Track (MouseEventArgs e, int wheelDelta) {
            Current = new MouseState(
                e.X, e.Y, Current.ScrollWheelValue + wheelDelta,
                Button(MouseButtons.Left), Button(MouseButtons.Middle), Button(MouseButtons.Right)
            );
        }

        private static void OnMove (object sender, MouseEventArgs e) {
            Track(e, 0);
        }

        private static void OnDown (object sender, MouseEventArgs e) {
            _Buttons |= e.Button;
            Track(e, 0);
        }

        private static void OnUp (object sender, MouseEventArgs e) {
            _Buttons &= ~e.Button;
            Track(e, 0);
        }

        private static void OnWheel (object sender, MouseEventArgs e) {
            Track(e, e.Delta);
        }

        internal static void Attach (Form form) {
            _Form = form;
            form.MouseMove += OnMove;
            form.MouseDown += OnDown;
            form.MouseUp += OnUp;
            form.MouseWheel += OnWheel;
        }

        internal static void Detach (Form form) {
            _Form = null;
            form.MouseMove -= OnMove;
            form.MouseDown -= OnDown;
            form.MouseUp -= OnUp;
            form.MouseWheel -= OnWheel;
        }
    }

    public struct GamePadThumbSticks {
        public Vector2 Left { get; private set; }
        public Vector2 Right { get; private set; }
    }

    public struct GamePadTriggers {
        public float Left { get; private set; }
        public float Right { get; private set; }
    }

    public struct GamePadState {
        public bool IsConnected { get; private set; }
        public GamePadThumbSticks ThumbSticks { get; private set; }
        public GamePadTriggers Triggers { get; private set; }

        public bool IsButtonDown (Buttons button) {
            return false;
        }
    }

    public static class GamePad {
        public static GamePadState GetState (PlayerIndex playerIndex) {
            return new GamePadState();
        }

        public static GamePadState GetState (PlayerIndex playerIndex, GamePadDeadZone deadZoneMode) {
            return new GamePadState();
        }
    }
}
