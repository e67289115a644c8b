/*
 * Sums time-shaped thrust vectors into one velocity. Each force ramps up linearly over its attack
 * time, holds at full thrust, then decays linearly to zero; a negative hold keeps it at full
 * thrust until it is removed. ApplyForce returns an ID starting at 1. The forces are removed in
 * three places: RemoveForce drops one by ID, reading Velocity drops expired ones and calls their
 * OnCancel callbacks, and Reset clears all without callbacks. Time comes from the supplied
 * provider in ticks.
 */
using System;
using LabyrinthModel;
using Microsoft.Xna.Framework;
using Squared.Util;

namespace Labyrinth {
    public class Inertia {
        public struct Force {
            public long           ID;
            public long           Start;
            public long           End;

            public Vector2        Thrust;

            public float          AttackTime;
            public float          HoldTime;
            public float          DecayTime;

            public Action         OnCancel;

            /// <summary>
            /// Attack 0.5, hold 1, decay 2 and thrust (10, 0) give (5, 0) at 0.25 seconds, (10, 0)
            /// at 1 second, and (5, 0) at 2.5 seconds, one second into the decay.
            /// </summary>
            public Vector2 ComputeThrust (long now) {
                var elapsed = (now - Start) / (float)TimeSpan.TicksPerSecond;

                if (elapsed < AttackTime)
                    return Thrust * (elapsed / AttackTime);

                elapsed -= AttackTime;

                if (HoldTime < 0 || elapsed < HoldTime)
                    return Thrust;

                elapsed -= HoldTime;

                return Thrust * (1 - (elapsed / DecayTime).Clamp(0, 1));
            }
        }

        public UnorderedList<Force> Forces = 
            new UnorderedList<Force>();

        private MethodCache<Action> _Handlers;
        private ITimeProvider _TimeProvider;
        private long         _NextID          = 1;

        private Inertia () {
        }

        public Inertia (object owner, ITimeProvider timeProvider) {
            _Handlers = new MethodCache<Action>(owner, Type.EmptyTypes);
            _TimeProvider = timeProvider;
        }

        public long ApplyForce (Vector2 thrust, float attack) {
            return ApplyForce(thrust, attack, -1, 0, null);
        }

        public long ApplyForce (Vector2 thrust, float attack, float hold, float decay, Action onCancel) {
            var now = _TimeProvider.Ticks;
            long end;

            // End is Start plus attack, hold and decay, so decay reaches zero exactly at End; a
            // negative hold never expires.
            if (hold < 0)
                end = long.MaxValue;
            else
                end = now + TimeSpan.FromSeconds(attack + hold + decay).Ticks;

            var force = new Force {
                ID          = _NextID,
                Start       = now,
                End         = end,
                AttackTime  = attack,
                HoldTime    = hold,
                DecayTime   = decay,
                Thrust      = thrust,
                OnCancel    = onCancel
            };

            Forces.Add(force);

            _NextID += 1;
            return force.ID;
        }

        public bool IsForceActive (long id) {
            foreach (var force in Forces) {
                if (force.ID == id)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// ID 0 means no force, and the caller's ID is zeroed so the same handle can't remove
        /// twice. The callback runs after the list walk; if several forces matched, the last
        /// non-null callback is the one used.
        /// </summary>
        public void RemoveForce (ref long id) {
            if (id == 0)
                return;

            Action onCancel = null;

            using (var e = Forces.GetEnumerator()) {
                while (e.MoveNext()) {
                    if (e.Current.ID == id) {
                        onCancel = e.Current.OnCancel ?? onCancel;
                        e.RemoveCurrent();
                    }
                }
            }

            id = 0;

            if (onCancel != null)
                onCancel();
        }

        /// <summary>
        /// Reading has side effects: forces past End are removed and their OnCancel runs during the
        /// read.
        /// </summary>
        public Vector2 Velocity {
            get {
                var result = Vector2.Zero;
                var now = _TimeProvider.Ticks;

                using (var e = Forces.GetEnumerator()) {
                    while (e.MoveNext()) {
                        if (now > e.Current.End) {
                            var onCancel = e.Current.OnCancel;

                            e.RemoveCurrent();

                            if (onCancel != null)
                                onCancel();
                        } else {
                            result += e.Current.ComputeThrust(now);
                        }
                    }
                }

                return result;
            }
        }

        public void Reset () {
            Forces.Clear();
        }

        /// <summary>
        /// Returns the raw Thrust, not the time-shaped value, or zero if no force has that ID.
        /// </summary>
        public Vector2 this [long id] {
            get {
                using (var e = Forces.GetEnumerator()) {
                    while (e.MoveNext()) {
                        if (e.Current.ID == id)
                            return e.Current.Thrust;
                    }
                }

                return Vector2.Zero;
            }
        }
    }
}
