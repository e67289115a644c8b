/*
 * Each update polls the gamepads, then the keyboard and mouse, and raises the matching
 * InputControl states, so presses from every device add together. Jump, Accept, Cancel, Attack,
 * SpecialAttack and Interact are aliases for the four face-button controls. No controller is
 * active at first: a connected pad pressing Start, A, B, X or Y claims control, or Enter or Space
 * selects keyboard mode on PlayerIndex.One. Every change of active controller is broadcast on both
 * this collection's event bus and the game bus.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Squared.Game.Input;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth {
    public class InputControls : InputControlCollection {
        /// <summary>
        /// Snapshot of controller state sent with each ActiveControllerChanged broadcast.
        /// </summary>
        public struct ActiveControllerInfo {
            public bool IsKeyboard;
            public int ConnectedGamepads;
            public PlayerIndex? ActiveController;
        }

        public static Constant<float> GraceTime = 0.25f;
        public static Constant<float> RepeatRate = 0.175f;
        public static Constant<float> RightStickDeadZone = 0.5f;

        public readonly EventBus GameEventBus;

        // Buttons
        public InputControl Left, Up, Right, Down,
            Menu, Backdash, Slide, AbilitySwitch,
            LeftTrigger, RightTrigger,
            Editor,
            ShowDebugMenu, ReloadAssets,
            ToggleFullscreen,
            LeftMouse, MiddleMouse, RightMouse;
        public int MouseWheel, MouseWheelDelta;

        // Analog inputs
        public Vector2 LeftStick, RightStick;

        // Virtual buttons

        // Jump
        public InputControl JoypadA;
        /// <summary>
        /// Jump and Accept both return JoypadA, and Interact and Attack both return JoypadX, so
        /// each pair shares one state.
        /// </summary>
        public InputControl Jump {
            get { return JoypadA; }
        }

        // Accept
        public InputControl Accept {
            get { return JoypadA; }
        }

        // Cancel
        public InputControl JoypadB;
        public InputControl Cancel {
            get { return JoypadB; }
        }

        // Attack
        public InputControl JoypadX;
        public InputControl Attack {
            get { return JoypadX; }
        }

        // Special
        public InputControl JoypadY;
        public InputControl SpecialAttack {
            get { return JoypadY; }
        }

        // Interact
        public InputControl Interact {
            get { return JoypadX; }
        }

        // Controller management
        public PlayerIndex? ActiveController;
        protected bool _UseKeyboard;
        protected int _GamePadsConnected;

        public InputControls (EventBus gameEventBus) {
            GameEventBus = gameEventBus;
        }

        /// <summary>
        /// Supplies the shared RepeatRate constant to the base class.
        /// </summary>
        protected override float GetRepeatRate () {
            return RepeatRate;
        }

        public int ConnectedGamepadCount {
            get {
                return _GamePadsConnected;
            }
        }

        public bool Available {
            get {
                // True in keyboard mode, or when an active pad was counted as connected in the
                // last update.
                return (_GamePadsConnected > 0 && ActiveController.HasValue) || _UseKeyboard;
            }
        }

        public bool IsKeyboard {
            get {
                return _UseKeyboard;
            }
        }

        protected void BroadcastControllerChange () {
            var info = new ActiveControllerInfo {
                ActiveController = ActiveController,
                IsKeyboard = _UseKeyboard,
                ConnectedGamepads = _GamePadsConnected
            };
            EventBus.Broadcast(this, "ActiveControllerChanged", info);
            GameEventBus.Broadcast(this, "ActiveControllerChanged", info);
        }

        protected override void OnUpdate () {
            // Recounted every update; once a controller is active only that pad is polled, so the
            // count is then 0 or 1.
            _GamePadsConnected = 0;

            for (int i = 0; i < 4; i++) {
                PlayerIndex pi;

                switch (i) {
                    case 0:
                        pi = PlayerIndex.One;
                        break;
                    case 1:
                        pi = PlayerIndex.Two;
                        break;
                    case 2:
                        pi = PlayerIndex.Three;
                        break;
                    case 3:
                        pi = PlayerIndex.Four;
                        break;
                    default:
                        pi = PlayerIndex.One;
                        break;
                }

                // After a controller is chosen, every other index is skipped.
                if ((ActiveController != null) && (pi != ActiveController.Value))
                    continue;

                var gps = Microsoft.Xna.Framework.Input.GamePad.GetState(pi);

                // Losing the active pad clears it only outside keyboard mode; in keyboard mode
                // ActiveController stays set.
                if (ActiveController != null) {
                    if (gps.IsConnected) {
                        _GamePadsConnected += 1;
                    } else if (!_UseKeyboard) {
                        EventBus.Broadcast(this, "ControllerDisconnected", pi);
                        ActiveController = null;
                        BroadcastControllerChange();
                    }
                } else {
                    if (gps.IsConnected) {
                        _GamePadsConnected += 1;
                    }
                }

                // Disconnected pads are counted and checked above but give no input.
                if (!gps.IsConnected)
                    continue;

                LeftStick = gps.ThumbSticks.Left;

                // Only the side the stick points to gets a value; a centered stick leaves all four
                // directions untouched.
                if (LeftStick.X > 0.0f) {
                    Right.Value = LeftStick.X;
                } else if (LeftStick.X < 0.0f) {
                    Left.Value = -LeftStick.X;
                }

                if (LeftStick.Y > 0.0f) {
                    Up.Value = LeftStick.Y;
                } else if (LeftStick.Y < 0.0f) {
                    Down.Value = -LeftStick.Y;
                }

                RightStick = gps.ThumbSticks.Right;

                LeftTrigger.Value = gps.Triggers.Left;
                RightTrigger.Value = gps.Triggers.Right;
                // The trigger actions copy the trigger controls' current states.
                this.Backdash.State = LeftTrigger.State;
                this.Slide.State = RightTrigger.State;

                if (gps.IsButtonDown(Buttons.DPadLeft)) {
                    Left.State = true;
                }

                if (gps.IsButtonDown(Buttons.DPadRight)) {
                    Right.State = true;
                }

                if (gps.IsButtonDown(Buttons.DPadUp)) {
                    Up.State = true;
                }

                if (gps.IsButtonDown(Buttons.DPadDown)) {
                    Down.State = true;
                }

                // Accept is JoypadA, so both lines write one control; the same holds for the next
                // three buttons.
                if (gps.IsButtonDown(Buttons.A)) {
                    Accept.State = true;
                    JoypadA.State = true;
                }

                if (gps.IsButtonDown(Buttons.B)) {
                    Cancel.State = true;
                    JoypadB.State = true;
                }

                if (gps.IsButtonDown(Buttons.X)) {
                    Attack.State = true;
                    JoypadX.State = true;
                }

                if (gps.IsButtonDown(Buttons.Y)) {
                    SpecialAttack.State = true;
                    JoypadY.State = true;
                }

                // Back works as a second Cancel button.
                if (gps.IsButtonDown(Buttons.Back)) {
                    Cancel.State = true;
                }

                if (gps.IsButtonDown(Buttons.Start)) {
                    Menu.State = true;
                }

                if (gps.IsButtonDown(Buttons.RightShoulder)) {
                    ShowDebugMenu.State = true;
                }

                if (gps.IsButtonDown(Buttons.LeftShoulder)) {
                    AbilitySwitch.State = true;
                }

                // A face or Start press claims control only while no controller is active.
                if (ActiveController == null) {
                    if (
                        gps.IsButtonDown(Buttons.Start) ||
                        gps.IsButtonDown(Buttons.A) ||
                        gps.IsButtonDown(Buttons.B) ||
                        gps.IsButtonDown(Buttons.X) ||
                        gps.IsButtonDown(Buttons.Y)
                    ) {
                        ActiveController = pi;
                        EventBus.Broadcast(this, "ControllerConnected", pi);
                        BroadcastControllerChange();
                        // Leaves the loop so higher-numbered pads are not polled in this update.
                        break;
                    }
                }
            }

            // The keyboard is read even when a pad is active, so both devices drive the controls
            // at once.
            var kb = new Framework.LocalizedKeyboardState(Keyboard.GetState());

            // Also reached when no pad claimed control in this update; keyboard mode then takes
            // index One.
            if (ActiveController == null) {
                if (kb.IsKeyDown(Keys.Enter, true) || kb.IsKeyDown(Keys.Space, true)) {
                    ActiveController = PlayerIndex.One;
                    _UseKeyboard = true;
                    EventBus.Broadcast(this, "ControllerConnected", PlayerIndex.One);
                    BroadcastControllerChange();
                }
            }

            // Keyboard checks only ever set states to true, so they combine with any gamepad input
            // set above.
            if (kb.IsKeyDown(Keys.Left, true) || kb.IsKeyDown(Keys.A)) {
                Left.State = true;
            }
            if (kb.IsKeyDown(Keys.Right, true) || kb.IsKeyDown(Keys.D)) {
                Right.State = true;
            }
            if (kb.IsKeyDown(Keys.Up, true) || kb.IsKeyDown(Keys.W)) {
                Up.State = true;
            }
            if (kb.IsKeyDown(Keys.Down, true) || kb.IsKeyDown(Keys.S)) {
                Down.State = true;
            }

            // Alt counts as Jump here, which the Alt+Enter case below depends on.
            if (kb.IsKeyDown(Keys.Space, true) || kb.IsKeyDown(Keys.LeftAlt, true) || kb.IsKeyDown(Keys.RightAlt, true)) {
                Jump.State = true;
            }

            if (kb.IsKeyDown(Keys.Z) || kb.IsKeyDown(Keys.J)) {
                Attack.State = true;
            }

            if (kb.IsKeyDown(Keys.C) || kb.IsKeyDown(Keys.K)) {
                SpecialAttack.State = true;
            }

            if (kb.IsKeyDown(Keys.Space, true) || kb.IsKeyDown(Keys.Enter, true)) {
                Accept.State = true;
            }

            if (kb.IsKeyDown(Keys.Q) || kb.IsKeyDown(Keys.H)) {
                Backdash.State = true;
            }

            if (kb.IsKeyDown(Keys.E) || kb.IsKeyDown(Keys.L)) {
                Slide.State = true;
            }

            if (kb.IsKeyDown(Keys.Tab, true)) {
                AbilitySwitch.State = true;
            }

            if (kb.IsKeyDown(Keys.Escape, true)) {
                Cancel.State = true;
                Menu.State = true;
            }

            if (kb.IsKeyDown(Keys.OemTilde, true)) {
                Editor.State = true;
            }

            if (kb.IsKeyDown(Keys.F12, true)) {
                ShowDebugMenu.State = true;
            }

            if (kb.IsKeyDown(Keys.F6, true)) {
                ReloadAssets.State = true;
            }

            // Alt+Enter toggles fullscreen and clears Accept; because Accept is JoypadA, this also
            // clears Jump and any pad A press for this update.
            if (kb.IsKeyDown(Keys.Enter, true)) {
                if (kb.IsKeyDown(Keys.LeftAlt, true) || kb.IsKeyDown(Keys.RightAlt, true)) {
                    ToggleFullscreen.State = true;
                    this.Accept.State = false;
                }
            }

            // Mouse buttons set their controls only while held.
            var ms = Microsoft.Xna.Framework.Input.Mouse.GetState();

            if (ms.LeftButton == ButtonState.Pressed) {
                LeftMouse.State = true;
            }
            if (ms.MiddleButton == ButtonState.Pressed) {
                MiddleMouse.State = true;
            }
            if (ms.RightButton == ButtonState.Pressed) {
                RightMouse.State = true;
            }

            var oldMw = this.MouseWheel;
            this.MouseWheel = ms.ScrollWheelValue;
            // Converts the raw wheel change to notches using the system scroll step; with a step
            // of 120, a change of 240 gives 2, and integer division drops partial notches.
            this.MouseWheelDelta = (this.MouseWheel - oldMw) / System.Windows.Forms.SystemInformation.MouseWheelScrollDelta;
        }
    }
}
