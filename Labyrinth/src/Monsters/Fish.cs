/*
 * A fish monster that swims sideways and turns around at walls. It bites nearby targets for which
 * CollisionExtensions.CompareSizes(this, target) is positive, but only when at least
 * AggressionMinimumSiblings other living fish are within 512 units. Whatever injures it, or
 * whatever it targets, is remembered as a threat for MemorySeconds, and ThreatenedBy is broadcast
 * the first time. While alive inside a fluid its gravity is off; otherwise it falls at FallSpeed.
 */
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Util;
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Graphics;

namespace Labyrinth.Monsters {
    public class Fish : Monster<LevelFish> {
        public static Constant<float>
            FallSpeed = 6.7f,
            HealthMax = 35,
            SwimVelocity = 160f / 64f,
            ObstructionWidth = 20,
            ObstructionHeight = 16,
            AttackDelay = 3.5f,
            AttackDamageMin = 7.5f,
            AttackDamageMax = 12f,
            FlinchSpeed = 8f,
            FlinchHold = 0.015f,
            FlinchDecay = 0.275f,
            HealthPassiveRegen = 0.1f,
            HealthRegenDelayTime = 10.0f,
            HealthRegenRampTime = 5.0f,
            FlinchThreshold = 5.0f,
            FlinchThresholdDecay = 1f,
            SiblingSearchRadius = 512f,
            MemorySeconds = 10f;

        public static Constant<int>
            AggressionMinimumSiblings = 1;

        /// <summary>
        /// Marked as game state. Initialize checks Dead to restore either the dead or the swimming
        /// strategy.
        /// </summary>
        [IsGameState]
        public long DeadSince = -9999 * Time.SecondInTicks;

        public Fish (RuntimeLevel runtimeLevel, LevelFish entity)
            : base (runtimeLevel, entity) {
            _Race = "Fish";

            SpriteName = "Fish";

            Flinch.OnFlinch = OnFlinch;
            Standing = false;

            // A ReverseDirection event flips the fish's facing and puts it back into
            // Strategy_Swimming from any strategy, including Strategy_Turning.
            EventBus.Subscribe(this, "ReverseDirection", OnReverseDirection);
        }

        public override void Initialize () {
            base.Initialize();

            PostUpdate(Obstruction.X);

            if (Dead) {
                SetStrategy("Strategy_Dead");
                PlayAnimation("Die");
            } else {
                SetStrategy("Strategy_Swimming");
                PlayAnimation("Swim");
            }
        }

        public override Vector2 Obstruction {
            get {
                return new Vector2(ObstructionWidth, ObstructionHeight);
            }
        }

        public override void Update () {
            // Being alive in a fluid turns gravity off; a dead fish sinks.
            if (_Fluid != null && !Dead)
                SetGravity(0f);
            else
                SetGravity(FallSpeed);

            base.Update();
        }

        protected void Strategy_Dead () {
            _Velocity.X = 0;
        }

        protected void Strategy_Swimming () {
            // The fish swims against its Facing: Facing 1 gives a velocity of −2.5 per update
            // (160/64).
            _Velocity.X = SwimVelocity * -Facing;

            if (CanAttack()) {
                MaybeAttack();
            } else if (ObstructedX) {
                SetStrategy("Strategy_Turning");
                PlayAnimation("Turn");
            }
        }

        /// <summary>
        /// The fish stays still while turning; OnReverseDirection is what sets it swimming again.
        /// </summary>
        protected void Strategy_Turning () {
            _Velocity.X = 0;
        }

        protected void Strategy_Attacking () {
            _Velocity.X = SwimVelocity * -Facing;
        }

        protected void OnReverseDirection (Squared.Util.Event.EventInfo e) {
            SetStrategy("Strategy_Swimming");
            Facing = -Facing;
        }

        public override bool ShouldObstruct (ICollidable obj) {
            // Level geometry blocks even dead fish. Every other object passes through a dead fish.
            if (obj is IRuntimeGeometry)
                return true;

            if (Dead)
                return false;

            if (obj is Stalker)
                return false;
            if (obj is Fish)
                return false;
            if (obj is RuntimeFluid)
                return false;
            if (obj is Aram)
                return false;

            return base.ShouldObstruct(obj);
        }

        protected void MaybeIdentifyThreat (RuntimeEntity entity) {
            if (entity == null)
                return;

            // This is checked before Remember so that ThreatenedBy is broadcast only for an entity
            // not already remembered. A repeat call only refreshes the memory, for 10 s, which is
            // 100,000,000 ticks.
            var eventing = !DoIRemember(entity);

            Remember(
                entity,
                (long)(MemorySeconds * TimeSpan.TicksPerSecond),
                "Threat"
            );

            if (eventing)
                EventBus.Broadcast(this, "ThreatenedBy", entity);
        }

        public override bool Injure (IHasAnchor source, float damage) {
            bool result = base.Injure(source, damage);

            MaybeIdentifyThreat(source as RuntimeEntity);

            return result;
        }

        /// <summary>
        /// The first living target within 4 units with a positive size comparison is recorded as a
        /// threat. The method then returns whether enough other living fish are within
        /// SiblingSearchRadius.
        /// </summary>
        protected bool CanAttack () {
            int? siblingCount = null;
            var targets = FindTargets(4f);
            foreach (var possibleTarget in targets)
                if (!possibleTarget.Dead && CollisionExtensions.CompareSizes(this, possibleTarget) > 0) {
                    MaybeIdentifyThreat(possibleTarget);

                    if (siblingCount == null)
                        siblingCount = FindNearbySiblings<Fish>(SiblingSearchRadius, e => !e.Dead).Count;

                    return (siblingCount.Value >= AggressionMinimumSiblings);
                }

            return false;
        }

        protected override void OnDeath (IHasAnchor source) {
            // The dead fish is set standing, and DeadSince is recorded for the game state.
            Standing = true;

            DeadSince = LocalTime.Ticks;
            PlayAnimation("Die");
            SetStrategy("Strategy_Dead");
        }

        protected override void OnAttackBegin () {
            base.OnAttackBegin();

            SetStrategy("Strategy_Attacking");
            EventBus.Broadcast(this, "Bite");
        }

        protected override void OnAttackEnd () {
            base.OnAttackEnd();

            SetStrategy("Strategy_Swimming");
        }

        public bool MaybeAttack () {
            var now = LocalTime.Ticks;
            // AttackDelay of 3.5 s is 35,000,000 ticks since LastAttack. The attack is skipped and
            // false is returned until that much time has passed.
            if ((now - LastAttack) < AttackDelay * TimeSpan.TicksPerSecond)
                return false;

            PerformAttack(
                "Bite", "Back Teeth", "Front Teeth",
                8,
                Game.RNG.NextFloat(AttackDamageMin, AttackDamageMax),
                0.2f
            );
            return true;
        }

        public override bool ShouldAttackHit (RuntimeEntity e) {
            // Fish bites never hit other fish.
            if (e is Fish)
                return false;

            return base.ShouldAttackHit(e);
        }

        protected override void OnAttackInjureEntity (RuntimeEntity entity, Bounds impactArea, float damage) {
            base.OnAttackInjureEntity(entity, impactArea, damage);

            Game.SpawnCrushSpray(Vector2.Zero, impactArea);
        }

        /// <summary>
        /// Only broadcasts Flinch; the fish keeps its current strategy and animation.
        /// </summary>
        public void OnFlinch (IHasAnchor source, int direction) {
            EventBus.Broadcast(this, "Flinch");
        }

        public override bool Vulnerable {
            get { return true; }
        }
    }
}
