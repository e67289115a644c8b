/*
 * Health and hit-reaction components that an entity composes. HealthPool tracks health, passive
 * regeneration after a delay, timed recoveries and death. Once accumulated damage reaches a
 * threshold it triggers Flinch, which pushes the entity away from the attacker through its
 * Inertia. Both bind their Constant fields through ConstantManager using the entity's type and the
 * game's type. HealthPool.Update must run every update, and each Injure call restarts the
 * regeneration delay.
 */
using System;
using Microsoft.Xna.Framework;
using Squared.Util;
using Squared.Game;

namespace Labyrinth {
    public class Flinch {
        public Constant<float> FlinchSpeed;
        public Constant<float> FlinchHold;
        public Constant<float> FlinchDecay;

        public Action<IHasAnchor, int> OnFlinch;
        public Action OnCancelFlinch;

        protected long _FlinchID;

        public readonly RuntimeEntity Entity;
        public readonly Inertia Inertia;

        public Flinch (RuntimeEntity entity, Inertia inertia) {
            Entity = entity;
            Inertia = inertia;
            ConstantManager.BindConstants(this, entity.GetType(), entity.Game.GetType());
        }

        public void PerformFlinch (IHasAnchor source) {
            int direction = 0;
            // An entity never flinches from itself.
            if (source == Entity)
                return;

            float delta = source.Anchor.X - Entity.Position.X;
            // The push points away from the source along X only. A source at exactly the same X
            // gives direction 0, and therefore a zero force.
            direction = -Math.Sign(delta);

            if (OnFlinch != null)
                OnFlinch(source, direction);

            // The returned force id is kept so Cancel and IsActive refer to this push, and Cancel
            // is handed over as the force's completion callback.
            _FlinchID = Inertia.ApplyForce(
                new Microsoft.Xna.Framework.Vector2(direction * (float)FlinchSpeed, 0),
                0, FlinchHold, FlinchDecay, Cancel
            );
        }

        public void Cancel () {
            Inertia.RemoveForce(ref _FlinchID);
            if (OnCancelFlinch != null)
                OnCancelFlinch();
        }

        public bool IsActive {
            get {
                return Inertia.IsForceActive(_FlinchID);
            }
        }
    }

    public class HealthPool {
        public Constant<float> HealthMax;
        public Constant<float> HealthPassiveRegen;
        public Constant<float> HealthRegenDelayTime; // in seconds
        public Constant<float> HealthRegenRampTime; // in seconds
        public Constant<float> FlinchThreshold;
        public Constant<float> FlinchThresholdDecay;

        public Action<IHasAnchor> OnDeath;

        public readonly RuntimeEntity Entity;
        public readonly ITimeProvider TimeProvider;

        public struct Recovery {
            public readonly long StartedWhen;
            public readonly long EndWhen;
            public readonly float RecoveryPerTick;

            public Recovery (long startedWhen, long endWhen, float recoveryPerTick) {
                StartedWhen = startedWhen;
                EndWhen = endWhen;
                RecoveryPerTick = recoveryPerTick;
            }
        }

        public Flinch Flinch;

        public float Health;
        public float InjuryAccumulator;
        /// <summary>
        /// This is -9999 seconds in ticks, so regeneration is not delayed at startup.
        /// </summary>
        public long LastInjuryTime = -99990000000L;

        protected UnorderedList<Recovery> _Recoveries = new UnorderedList<Recovery>();

        public HealthPool (RuntimeEntity entity, ITimeProvider timeProvider) {
            Entity = entity;
            TimeProvider = timeProvider;
            ConstantManager.BindConstants(this, entity.GetType(), entity.Game.GetType());
            Health = HealthMax;
        }

        public void Update () {
            // 10,000,000 ticks per second, the same unit TimeProvider.Ticks is compared in.
            const float SecondsToTicksFactor = 10000000f;

            var now = TimeProvider.Ticks;
            var elapsed = now - LastInjuryTime;
            var passiveDelay = HealthRegenDelayTime * SecondsToTicksFactor;
            var passiveTime = HealthRegenRampTime * SecondsToTicksFactor;

            // Do nothing if you're dead!
            if (Health <= 0)
                return;

            float delta = 0;
            if (elapsed > passiveDelay) {
                // After the delay, passive regen ramps linearly up to full strength over the ramp
                // time. For example, with a 2 s delay and a 4 s ramp, 3 s after the last injury
                // the pool gains a quarter of HealthPassiveRegen this update.
                var fraction = MathHelper.Clamp((elapsed - passiveDelay) / passiveTime, 0, 1);

                delta += HealthPassiveRegen * fraction;

                // The flinch accumulator decays only once the regen delay has passed, so steady
                // hits keep building toward a flinch.
                InjuryAccumulator -= FlinchThresholdDecay;
                if (InjuryAccumulator < 0)
                    InjuryAccumulator = 0;
            }

            using (var recovery = _Recoveries.GetEnumerator())
            while (recovery.MoveNext()) {
                // Expired recoveries are removed during the loop; every live one adds its
                // per-update amount.
                if (now > recovery.Current.EndWhen) {
                    recovery.RemoveCurrent();
                    continue;
                }

                delta += recovery.Current.RecoveryPerTick;
            }

            // Health is raised by the total but never past HealthMax. A zero total leaves health
            // unchanged.
            if (delta > 0) {
                Health += delta;

                if (Health > HealthMax)
                    Health = HealthMax;
            }
        }

        public void Recover (float amount) {
            // Instant recovery clamps to 0..HealthMax, so a negative amount can lower health but
            // never below zero.
            Health = MathHelper.Clamp(Health + amount, 0, HealthMax);
        }

        public void Recover (float amount, float duration) {
            var now = TimeProvider.Ticks;
            var durationTicks = TimeSpan.FromSeconds(duration).Ticks;
            // The rate is given per update, assuming 60 updates a second. For example, 30 health
            // over 2 s gives 0.25 per update, and 120 updates then restore 30.
            var rate = (amount / duration / 60);

            _Recoveries.Add(new Recovery(
                now, now + durationTicks, rate
            ));
        }

        public void Injure (IHasAnchor source, float damage) {
            // Hits on a dead entity, non-positive damage, and hits while health is already zero
            // are all ignored.
            if (this.Entity.Dead)
                return;

            if (damage <= 0)
                return;

            if (Health <= 0)
                return;

            bool deathEventTriggered = false;

            Health -= damage;
            // A killing blow pins health at 0, marks the entity dead and raises OnDeath once.
            if (Health <= 0) {
                Health = 0;
                this.Entity.Dead = true;

                if (OnDeath != null) {
                    OnDeath(source);
                    deathEventTriggered = true;
                }
            }

            LastInjuryTime = TimeProvider.Ticks;

            InjuryAccumulator += damage;
            // Reaching the threshold always zeroes the accumulator. The flinch itself is skipped
            // when this hit raised OnDeath.
            if (InjuryAccumulator >= FlinchThreshold) {
                InjuryAccumulator = 0;

                if (!deathEventTriggered && (Flinch != null))
                    Flinch.PerformFlinch(source);
            }
        }
    }
}
