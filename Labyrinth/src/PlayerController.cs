/*
 * Sends input events to Aram methods whose names start with "Input_". The constructor collects
 * those methods by reflection, keyed by the name without the prefix. Setting Player binds a
 * delegate per method to that instance. AttachEventHandlers registers the single HandleInputEvent
 * listener on every control whose name matches a key, and HandleInputEvent dispatches by control
 * name. Until Player has been set, no delegates exist and HandleInputEvent returns false.
 */
using System;
using System.Collections.Generic;
using Squared.Game.Input;

namespace Labyrinth {
    public class PlayerController {
        public Game Game;

        private Aram _Player;

        private Dictionary<string, System.Reflection.MethodInfo> _MethodInfos = new Dictionary<string, System.Reflection.MethodInfo>();
        private Dictionary<string, InputEventListener> _EventHandlers = new Dictionary<string, InputEventListener>();

        public PlayerController (Game game) {
            this.Game = game;

            var type = typeof(Aram);

            // Private and public instance methods are both collected. Each one must match the
            // InputEventListener signature, or CreateDelegate throws when Player is set.
            foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) {
                if (!method.Name.StartsWith("Input_"))
                    continue;

                // For example, Input_Jump is stored under "Jump". Overloads sharing a name would
                // make Add throw on the duplicate key.
                var key = method.Name.Replace("Input_", "");
                _MethodInfos.Add(key, method);
            }
        }

        public Aram Player {
            get {
                return _Player;
            }
            set {
                if (_Player == value)
                    return;

                _Player = value;
                // Rebinding replaces every delegate, so events always reach the current player.
                _EventHandlers.Clear();

                foreach (var kvp in _MethodInfos) {
                    var del = (InputEventListener)Delegate.CreateDelegate(typeof(InputEventListener), value, kvp.Value);
                    _EventHandlers.Add(kvp.Key, del);
                }
            }
        }

        public void AttachEventHandlers (InputControls controls) {
            var handler = new InputEventListener(HandleInputEvent);

            foreach (var kvp in _MethodInfos) {
                if (controls.ContainsKey(kvp.Key))
                    controls[kvp.Key].AddListener(handler);
            }
        }

        public void DetachEventHandlers (InputControls controls) {
            // A new delegate over the same method and instance compares equal to the one that was
            // attached, which lets it name the listener to remove.
            var handler = new InputEventListener(HandleInputEvent);

            foreach (var kvp in _MethodInfos) {
                if (controls.ContainsKey(kvp.Key))
                    controls[kvp.Key].RemoveListener(handler);
            }
        }

        internal bool HandleInputEvent (InputControl control, InputEvent evt) {
            InputEventListener listener = null;

            // The control's primary name wins. Otherwise its alternate names are tried in order,
            // and the first bound one handles the event.
            if (_EventHandlers.TryGetValue(control.Name, out listener)) {
                return listener(control, evt);
            } else {
                foreach (var key in control.AlternateNames) {
                    if (_EventHandlers.TryGetValue(key, out listener)) {
                        return listener(control, evt);
                    }
                }
            }

            return false;
        }

        public bool GetControlState (string controlName) {
            return Game.InputControls[controlName].State;
        }

        public float GetControlValue (string controlName) {
            return Game.InputControls[controlName].Value;
        }
    }
}
