// Stand-in for Squared.Game.Input: named input controls with press/repeat/release events, and the collection that polls and broadcasts them.
using System;
using System.Collections.Generic;
using System.Reflection;
using Squared.Util;
using Squared.Util.Event;

namespace Squared.Game.Input {
    public enum InputEventType {
        Press,
        RepeatPress,
        Release
    }

    public struct InputEvent {
        public InputEventType Type;
        public InputControl Control;
    }

    // Returns true when it handled the event, which keeps it from later listeners.
    public delegate bool InputEventListener (InputControl c, InputEvent e);

    // Value runs from 0 to 1; the control is down (State) from a Value of 0.5. Setting State sets Value to 1 or 0.
    public class InputControl {
        public const float Threshold = 0.5f;

        public readonly string Name;
        public readonly List<string> AlternateNames = new List<string>();
        public float Value;
        // When the control last went down, in Time.Ticks.
        public long FirstEventTime;
        internal bool PreviousState;
        internal long NextRepeatTime;
        readonly List<InputEventListener> _Listeners = new List<InputEventListener>();

        public InputControl (string name) {
            Name = name;
        }

        public bool State {
            get { return Value >= Threshold; }
            set { Value = value ? 1 : 0; }
        }

        public void AddListener (InputEventListener listener) {
            _Listeners.Add(listener);
        }

        public void RemoveListener (InputEventListener listener) {
            _Listeners.Remove(listener);
        }

        // The newest listener hears the event first and may take it from the older ones.
        internal void Fire (InputEvent e) {
            var listeners = _Listeners.ToArray();
            for (int i = listeners.Length - 1; i >= 0; i--)
                if (listeners[i](this, e))
                    return;
        }

        public override string ToString () {
            return Name;
        }
    }

    // A subclass declares its controls as public InputControl fields, which are created here and named after the field;
    // public InputControl properties returning one of them add their names to its AlternateNames.
    public abstract class InputControlCollection {
        public readonly EventBus EventBus = new EventBus();
        readonly Dictionary<string, InputControl> _ByName = new Dictionary<string, InputControl>();
        readonly List<InputControl> _Controls = new List<InputControl>();

        protected InputControlCollection () {
            foreach (var f in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (f.FieldType == typeof(InputControl)) {
                    var control = new InputControl(f.Name);
                    f.SetValue(this, control);
                    _Controls.Add(control);
                    _ByName[f.Name] = control;
                }

            foreach (var p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if ((p.PropertyType == typeof(InputControl)) && (p.GetIndexParameters().Length == 0)) {
                    var control = (InputControl)p.GetValue(this, null);
                    if ((control != null) && !_ByName.ContainsKey(p.Name)) {
                        control.AlternateNames.Add(p.Name);
                        _ByName[p.Name] = control;
                    }
                }
        }

        public InputControl this[string name] {
            get { return _ByName[name]; }
        }

        public bool ContainsKey (string name) {
            return _ByName.ContainsKey(name);
        }

        // Sets the controls' values for this update; all controls start it released.
        protected abstract void OnUpdate ();

        // Seconds between repeat presses while a control is held.
        protected abstract float GetRepeatRate ();

        // Polls the devices (only while active) and sends Press, RepeatPress and Release for the controls whose state changed.
        public void Update (bool active) {
            foreach (var c in _Controls) {
                c.PreviousState = c.State;
                c.Value = 0;
            }

            if (active)
                OnUpdate();

            var now = Time.Ticks;
            var repeatTicks = (long)(GetRepeatRate() * Time.SecondInTicks);
            foreach (var c in _Controls) {
                var state = c.State;
                if (state && !c.PreviousState) {
                    c.FirstEventTime = now;
                    c.NextRepeatTime = now + repeatTicks;
                    Send(c, InputEventType.Press);
                } else if (state && (now >= c.NextRepeatTime)) {
                    c.NextRepeatTime = now + repeatTicks;
                    Send(c, InputEventType.RepeatPress);
                } else if (!state && c.PreviousState) {
                    Send(c, InputEventType.Release);
                }
            }
        }

        // The event goes on the EventBus (type "Press", "RepeatPress" or "Release", source the control, arguments the
        // InputEvent) and, unless a subscriber consumed it there, to the control's listeners.
        void Send (InputControl control, InputEventType type) {
            var e = new InputEvent { Type = type, Control = control };
            var reached = false;
            EventSubscriber last = (info) => reached = true;
            EventBus.Subscribe(null, null, last);
            try {
                EventBus.Broadcast(control, type.ToString(), e);
            } finally {
                EventBus.Unsubscribe(null, null, last);
            }
            if (reached)
                control.Fire(e);
        }
    }
}
