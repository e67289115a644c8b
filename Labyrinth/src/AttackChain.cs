/*
 * Defers and totals damage dealt during a combo to chainable targets, and tracks the combo's hit
 * count and timing for a glow effect. Injure damages targets that are not IChainable, or that
 * refuse BeginChain, at once through IHasHealth. For chained targets it adds the damage to the
 * target's ChainInjuryAccumulator and pushes EndTime forward. Update must be polled; once EndTime
 * has passed it calls End, which applies each target's accumulated damage and clears the target
 * set. StartTime equal to long.MinValue marks a chain with no hits since it last ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Util;

namespace Labyrinth {
    public class AttackChain {
        public IHasAnchor Source;
        /// <summary>
        /// Used as a set of targets that accepted BeginChain during the current chain; every value
        /// stored is true.
        /// </summary>
        public Dictionary<IChainable, bool> Targets;
        public ITimeProvider TimeProvider;

        public long StartTime, EndTime;
        public int HitCount;
        public float TotalDamage;

        public AttackChain (IHasAnchor source, ITimeProvider timeProvider) {
            Source = source;
            Targets = new Dictionary<IChainable, bool>();
            TimeProvider = timeProvider;
            // long.MinValue is the idle sentinel: Update, GetColor and IsActive all test StartTime
            // or EndTime against it.
            StartTime = EndTime = long.MinValue;
            HitCount = 0;
            TotalDamage = 0.0f;
        }

        public bool Injure (RuntimeEntity target, float damage, float comboDuration) {
            var asChainable = target as IChainable;

            // A target is asked to BeginChain only on its first hit in a chain. A refusal means it
            // is never added to Targets, so it is asked again on each later hit and is damaged
            // directly each time.
            bool notChainable = false;
            if (asChainable == null)
                notChainable = true;
            else if (!Targets.ContainsKey(asChainable))
                if (!asChainable.BeginChain(this))
                    notChainable = true;
                else
                    Targets.Add(asChainable, true);

            if (notChainable) {
                // A non-chainable target takes the damage now, and the result of its own Injure is
                // returned; without IHasHealth nothing happens and the result is false.
                var asDamageable = target as IHasHealth;
                if (asDamageable != null)
                    return asDamageable.Injure(Source, damage);

                else
                    return false;
            }

            // Chained damage is only accumulated here; health changes when End runs.
            asChainable.ChainInjuryAccumulator += damage;

            var now = TimeProvider.Ticks;
            // The first hit after construction or End resets the counters. End clears only
            // StartTime, so HitCount and TotalDamage keep their old values until this reset.
            if (StartTime == long.MinValue) {
                StartTime = now;
                HitCount = 0;
                TotalDamage = 0.0f;
            }

            HitCount += 1;
            TotalDamage += damage;

            // EndTime only moves later. For example, with comboDuration 0.5 each hit keeps the
            // chain alive 5,000,000 ticks past that hit, unless an earlier hit already set a later
            // end.
            EndTime = Math.Max(EndTime, now + TimeSpan.FromSeconds(comboDuration).Ticks);
            // StartTime follows the latest hit, so GetColor measures its fade over the window from
            // the last hit to EndTime.
            StartTime = Math.Max(StartTime, now);

            return true;
        }

        public void Update () {
            if (StartTime == long.MinValue)
                return;

            if (EndTime < TimeProvider.Ticks)
                End();
        }

        public void End () {
            // Clearing StartTime first makes the chain idle, so Update will not call End again
            // until a new hit arrives.
            StartTime = long.MinValue;

            foreach (var chainable in Targets.Keys) {
                // Only targets whose EndChain returns true take their accumulated damage and have
                // the accumulator zeroed; for the others it is left untouched.
                if (chainable.EndChain(this)) {
                    var asDamageable = chainable as IHasHealth;
                    if (asDamageable != null)
                        asDamageable.Injure(Source, chainable.ChainInjuryAccumulator);

                    chainable.ChainInjuryAccumulator = 0.0f;
                }
            }

            Targets.Clear();
        }

        public Color GetColor () {
            var now = TimeProvider.Ticks;

            if ((EndTime == long.MinValue) || (EndTime < now))
                return Color.TransparentBlack;

            var remaining = EndTime - now;

            // Pulse amplitude grows by 3 per hit between 3 and 66, and pulse speed by 0.6 per hit
            // up to 6.
            var intensity = MathHelper.Clamp(HitCount * 3, 3f, 66f);
            var pulseSpeed = MathHelper.Clamp(HitCount * 0.6f, 0f, 6f);

            // The base alpha is the share of the combo window still left, scaled to 255 using
            // integer division of longs, plus a pulse. For example, with 5 hits and half the
            // window left, the result is 127 plus or minus up to 15, then clamped to 0..255.
            var alpha = Arithmetic.Clamp(remaining * 255 / (EndTime - StartTime) + 
                (Arithmetic.Pulse((float)TimeProvider.Seconds * pulseSpeed, -1f, 1f) * intensity), 0f, 255f);

            return new Color(255, 192, 160, (byte)alpha);
        }

        public int GetHitCount () {
            return HitCount;
        }

        public bool IsActive {
            get {
                var now = TimeProvider.Ticks;

                if ((EndTime == long.MinValue) || (EndTime < now))
                    return false;

                return true;
            }
        }

        public float TimeSinceEnd {
            get {
                var now = TimeProvider.Ticks;
                // The result is negative while the chain is still running.
                var elapsed = now - EndTime;

                // 10,000,000 matches TimeSpan ticks per second, so the result is in seconds.
                const int toSeconds = 10000000;
                return elapsed / (float)toSeconds;
            }
        }
    }
}
