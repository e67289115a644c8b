/*
 * A boss monster whose behaviour is a set of named strategy methods switched by SetStrategy. It
 * starts in Strategy_Peaceful and cannot be hurt until that strategy's end handler makes it
 * vulnerable. After that it idles, chases the player Aram, attacks in melee, and alternates two
 * arena special abilities that stun it until their futures complete. Every update counts how long
 * Aram hides, and hiding too long triggers a special ability early. Each player death restores
 * some of its health. On death it fades out over DeathAnimationLength seconds while spawning
 * sparkles, then broadcasts Defeated and destroys itself.
 */
using System;
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Util;
using Squared.Util.Event;
using Squared.Task;
using Microsoft.Xna.Framework.Graphics;
using Labyrinth.Scripts;

namespace Labyrinth.Monsters {
    public class DrownedQueen : Monster<LevelDrownedQueen> {
        public static Constant<float>
            HealthMax = 425f,
            MeleeAttackDistance = 50f,
            MeleeAttackDamageMin = 35f,
            MeleeAttackDamageMax = 45f,
            DashVelocity = 8.5f,
            IdleVelocity = 3.5f,
            ObstructionWidth = 50,
            ObstructionHeight = 140,
            FlinchSpeed = 9f,
            FlinchHold = 0.03f,
            FlinchDecay = 0.35f,
            HealthPassiveRegen = 1.0f,
            HealthRegenDelayTime = 30f,
            HealthRegenRampTime = 30f,
            PlayerDeathRegen = 75f,
            PlayerDeathRegenTime = 5.0f,
            FlinchThreshold = 60.0f,
            FlinchThresholdDecay = 1f,
            MeleeAttackDelay = 3.2f,
            MeleeAttackPatience = 5,
            ChaseDelay = 8f,
            ChasePatience = 5f,
            TurnDistance = 16,
            AlertDistance = 108,
            HidingPatience = 13.5f,
            HidingDistance = 600f,
            SpecialAbilityDelay = 18.5f,
            DeathAnimationLength = 5;

        /// <summary>
        /// Horizontal speed above 0.1 counts as moving, so tiny leftover velocities are ignored.
        /// </summary>
        public bool Moving {
            get {
                return Math.Abs(Velocity.X) > 0.1f;
            }
        }

        private bool _Vulnerable;
        /// <summary>
        /// UseSpecialAbility adds one to this value and wraps it into the range 0 to 1, so the two
        /// abilities alternate.
        /// </summary>
        private int _LastSpecialAbilityId = 1;
        /// <summary>
        /// These timestamps start far in the past so that the first delay checks against them pass
        /// at once.
        /// </summary>
        private long _LastChased = -9999 * Time.SecondInTicks;
        private long _LastSpecialAbility = -9999 * Time.SecondInTicks;
        private long _HidingFrameCounter = 0;
        private long _DeadSince = -9999 * Time.SecondInTicks;
        private SignalFuture _SpecialAbilityFuture;
        private EventSubscription _PlayerKilledSubscription;

        public DrownedQueen (RuntimeLevel runtimeLevel, LevelDrownedQueen entity) 
            : base (runtimeLevel, entity) {
            _Race = "Boss";

            SpriteName = "Drowned Queen";

            Flinch.OnFlinch = OnFlinch;
            Standing = true;
            Phasing = false;
            _Vulnerable = false;

            FlipFacing = true;
        }

        public override void Initialize () {
            base.Initialize();

            PostUpdate(Obstruction.X);

            PlayAnimation("Human");
            // Strategy_Peaceful_End is given as the end handler. It makes the boss vulnerable and
            // phasing; until then Vulnerable returns false.
            SetStrategy(null, "Strategy_Peaceful", "Strategy_Peaceful_End", null);

            // Each player death starts a health recovery for the boss, until it is destroyed.
            _PlayerKilledSubscription = EventBus.Subscribe(RuntimeLevel.Players.Aram, "KilledBy", OnPlayerKilled);

            AllowSleep = false;
        }

        protected void Strategy_Peaceful_End () {
            _Vulnerable = true;
            Phasing = true;
        }

        public void PursuePlayer () {
            // Recording the chase start means ReadyToChase stays false for ChaseDelay (8 s) after
            // this.
            _LastChased = LocalTime.Ticks;

            PlayAnimation("Idle");
            _FollowTarget = RuntimeLevel.Players.Aram;
            // The fourth argument is ChasePatience converted to ticks: 5 s is 50,000,000 ticks.
            SetStrategy(null, "Strategy_Follow", null, TimeSpan.FromSeconds(ChasePatience).Ticks);
        }

        /// <summary>
        /// The base follow logic approaches Aram up to melee distance at DashVelocity. The sign of
        /// the resulting velocity sets the facing. When the base logic leaves her stopped, she
        /// tries to attack.
        /// </summary>
        protected override void Strategy_Follow () {
            RespondToHiding();

            Strategy_Follow(MeleeAttackDistance, 9999, DashVelocity);

            var newFacing = Math.Sign(Velocity.X);
            if (newFacing != 0)
                Facing = newFacing;

            if (Velocity.X == 0)
                AttemptAttack();
        }

        public void GoIdle () {
            PlayAnimation("Idle");
            SetStrategy("Strategy_Idle");
        }

        public void AttemptAttack () {
            SetStrategy(null, "Strategy_TryToAttack", null, TimeSpan.FromSeconds(MeleeAttackPatience).Ticks);
        }

        protected float GetAramDistance () {
            return (RuntimeLevel.Players.Aram.Position - this.Position).Length();
        }

        /// <summary>
        /// Aram counts as hiding if he is crouching, if his top is lower than her position, if his
        /// bottom is above her top, or if he is more than HidingDistance (600) away.
        /// </summary>
        protected bool AramIsHiding () {
            var aram = RuntimeLevel.Players.Aram;

            if (aram.Crouching)
                return true;

            if (aram.Bounds.TopLeft.Y > this.Position.Y)
                return true;

            if (aram.Bounds.BottomRight.Y < this.Bounds.TopLeft.Y)
                return true;

            if (GetAramDistance() > HidingDistance)
                return true;

            return false;
        }

        protected bool AramInRange () {
            var targets = FindTargets(MeleeAttackDistance);
            foreach (var e in targets)
                if (e is Aram)
                    return true;

            return false;
        }

        protected int GetAramDirection () {
            return Math.Sign(RuntimeLevel.Players.Aram.Position.X - this.Position.X);
        }

        public void GoHostile () {
            _HidingFrameCounter = 0;
            _LastSpecialAbility = LocalTime.Ticks;
            GoIdle();
        }

        protected void FaceTowardsAram () {
            Facing = GetAramDirection();
        }

        /// <summary>
        /// Checks in order: an available special ability, then a melee hit if Aram is in range,
        /// then holding position within AlertDistance, otherwise a return to idle.
        /// </summary>
        protected void Strategy_TryToAttack () {
            RespondToHiding();

            if (ReadyToUseSpecialAbility()) {
                UseSpecialAbility();
                return;
            }

            if (AramInRange()) {
                PerformAttack(
                    "Melee", "Rod Handle", "Rod Tip",
                    10,
                    Game.RNG.NextFloat(MeleeAttackDamageMin, MeleeAttackDamageMax),
                    0.25f
                );
                return;
            }

            var dist = GetAramDistance();
            if (dist <= AlertDistance) {
                // She only turns when Aram is at least TurnDistance (16) away, so she does not
                // flip while he is almost on top of her.
                if (dist >= TurnDistance)
                    FaceTowardsAram();

                _Velocity.X = 0;
            } else {
                GoIdle();
            }
        }

        protected void Strategy_Peaceful () {
            this.Velocity = Vector2.Zero;
            this.Facing = -1;
        }

        /// <summary>
        /// Priority order: special ability, then chase, then patrol. The melee check runs at the
        /// end, after the velocity is set.
        /// </summary>
        protected void Strategy_Idle () {
            RespondToHiding();

            if (ReadyToUseSpecialAbility()) {
                UseSpecialAbility();
                return;
            }

            if (ReadyToChase()) {
                PursuePlayer();
                return;
            }

            var dist = GetAramDistance();
            // A wall reverses her facing, and the flag is cleared so the same obstruction is not
            // handled twice.
            if (ObstructedX) {
                Facing = -Facing;
                ObstructedX = false;
            } else if (dist <= AlertDistance && dist >= TurnDistance) {
                FaceTowardsAram();
            }

            // Example: at distance 10 she stops. At distance 50 with Facing -1 she moves at -3.5.
            if (dist <= TurnDistance)
                _Velocity.X = 0;
            else
                _Velocity.X = Facing * IdleVelocity;

            if (ReadyToMelee() && AramInRange())
                AttemptAttack();
        }

        /// <summary>
        /// MeleeAttackDelay of 3.2 s is 32,000,000 ticks since LastAttack.
        /// </summary>
        protected bool ReadyToMelee () {
            long now = LocalTime.Ticks;
            return (now - LastAttack) >= TimeSpan.FromSeconds(MeleeAttackDelay).Ticks;
        }

        protected bool ReadyToChase () {
            long now = LocalTime.Ticks;
            return (now - _LastChased) >= TimeSpan.FromSeconds(ChaseDelay).Ticks;
        }

        /// <summary>
        /// Blocked while stunned, so a new ability cannot start until the current one's future
        /// completes.
        /// </summary>
        protected bool ReadyToUseSpecialAbility () {
            if (Stunned)
                return false;

            long now = LocalTime.Ticks;
            return (now - _LastSpecialAbility) >= TimeSpan.FromSeconds(SpecialAbilityDelay).Ticks;
        }

        protected void Strategy_MeleeAttack () {
        }

        public override void Destroy () {
            // The subscription to Aram's KilledBy event is released before base teardown so
            // OnPlayerKilled is no longer called.
            _PlayerKilledSubscription.Dispose();
            base.Destroy();
        }

        protected void OnPlayerKilled (EventInfo e) {
            // Passes PlayerDeathRegen (75) and PlayerDeathRegenTime (5 s) to the health pool on
            // every player death.
            HealthPool.Recover(
                PlayerDeathRegen,
                PlayerDeathRegenTime
            );
        }

        /// <summary>
        /// True only while a special-ability future exists and has not completed.
        /// </summary>
        public bool Stunned {
            get {
                return (_SpecialAbilityFuture != null) && !_SpecialAbilityFuture.Completed;
            }
        }

        public override Vector2 Obstruction {
            get {
                return new Vector2(ObstructionWidth, ObstructionHeight);
            }
        }

        /// <summary>
        /// Resets the ability timer and the hiding counter, picks the other ability, and stores its
        /// future. Stunned and Strategy_WaitForSpecialAbility both read that future.
        /// </summary>
        public void UseSpecialAbility () {
            _LastSpecialAbility = LocalTime.Ticks;
            _HidingFrameCounter = 0;

            var arena = RuntimeLevel as DrownedQueenArena;
            var nextAbilityId = Arithmetic.Wrap(
                _LastSpecialAbilityId + 1, 0, 1
            );

            switch (nextAbilityId) {
                case 0:
                    PlayAnimation("Tidal Wave");
                    _SpecialAbilityFuture = arena.SummonTidalWave(GetAramDirection());
                    break;
                case 1:
                    PlayAnimation("Summon");
                    _SpecialAbilityFuture = arena.SummonSluiceAttack();
                    break;
            }

            _LastSpecialAbilityId = nextAbilityId;
            SetStrategy("Strategy_WaitForSpecialAbility");
        }

        protected void SpawnDeathSparkles () {
            var bounds = Bounds;
            // The count is Opacity × 5 truncated to 0–5, plus one when Game.FrameCycle(2) is true.
            // Example: opacity 0.5 gives 2, or 3.
            int count = (int)MathHelper.Clamp(Opacity * 5, 0, 5) +
                (Game.FrameCycle(2) ? 1 : 0);

            const float TwoPi = MathHelper.Pi * 2;
            var size = bounds.Size * 1.1f;
            var center = bounds.Center;

            // Each sparkle is placed at a random angle on an ellipse 1.1 times the bounds size, at
            // a random fraction (0.01 to 0.725) of that size. Its velocity points outward, scaled
            // by the same fraction.
            for (int i = 0; i < count; i++) {
                var angle = Game.RNG.NextFloat(0, TwoPi);
                var radius = Game.RNG.NextFloat(0.01f, 0.725f);
                var cos = (float)Math.Cos(angle);
                var sin = (float)Math.Sin(angle);

                Game.SpawnSparkle(
                    new Vector2(
                        center.X + (cos * radius * size.X),
                        center.Y + (sin * radius * size.Y)
                    ),
                    new Vector2(
                        cos * radius * 1f,
                        sin * radius * 1f
                    ),
                    Color.White
                );
            }
        }

        /// <summary>
        /// Holds her still until the arena's ability future completes, then returns to idle.
        /// </summary>
        protected void Strategy_WaitForSpecialAbility () {
            if (_SpecialAbilityFuture.Completed) {
                GoIdle();
            } else {
                _Velocity = Vector2.Zero;
            }
        }

        /// <summary>
        /// Adds one per update while Aram hides. Otherwise it subtracts one only when
        /// Game.FrameCycle(2) is true, so the counter falls more slowly than it rises. Nothing
        /// changes while she is stunned.
        /// </summary>
        protected void UpdateHiding () {
            if (Stunned)
                return;

            if (AramIsHiding()) {
                _HidingFrameCounter++;
            } else if (Game.FrameCycle(2)) {
                _HidingFrameCounter--;
            }
        }

        protected void RespondToHiding () {
            if (Stunned)
                return;

            // A negative counter is reset to 0. Above floor(13.5 × 60) = 810, the counter is
            // cleared and a special ability fires.
            if (_HidingFrameCounter < 0) {
                _HidingFrameCounter = 0;
            } else if (_HidingFrameCounter > Math.Floor(HidingPatience * 60)) {
                _HidingFrameCounter = 0;
                UseSpecialAbility();
            }
        }

        /// <summary>
        /// While dead she keeps spawning sparkles. Once fully faded she broadcasts Defeated and
        /// destroys herself. A null strategy falls back to idle.
        /// </summary>
        public override void Update () {
            if (Dead) {
                SpawnDeathSparkles();

                if (Opacity <= 0) {
                    EventBus.Broadcast(this, "Defeated");
                    Destroy();
                }
            }

            if (ActiveStrategy == null)
                GoIdle();

            UpdateHiding();

            base.Update();
        }

        protected void Strategy_Flinch () {
            _Velocity.X = 0;
            _Velocity.Y = 0;
        }

        protected void Strategy_Dead () {
            _Velocity.X = 0;
            _Velocity.Y = 0;
        }

        /// <summary>
        /// Water never blocks her.
        /// </summary>
        public override bool ShouldObstruct (ICollidable obj) {
            if (obj is RuntimeFluid)
                return false;

            return base.ShouldObstruct(obj);
        }

        /// <summary>
        /// She turns toward Aram when hit unless stunned. Injured is broadcast only if the base
        /// class accepted the damage.
        /// </summary>
        public override bool Injure (IHasAnchor source, float damage) {
            if (!Stunned)
                FaceTowardsAram();

            if (base.Injure(source, damage)) {
                EventBus.Broadcast(this, "Injured");
                return true;
            }

            return false;
        }

        /// <summary>
        /// _DeadSince drives the Opacity fade.
        /// </summary>
        protected override void OnDeath(IHasAnchor source) {
            PlayAnimation("Idle");
            SetStrategy("Strategy_Dead");
            _DeadSince = LocalTime.Ticks;
        }

        /// <summary>
        /// Switching to the empty Strategy_MeleeAttack stops her patrol and chase logic for the
        /// length of the attack. OnAttackEnd returns her to idle.
        /// </summary>
        protected override void OnAttackBegin () {
            base.OnAttackBegin();

            SetStrategy("Strategy_MeleeAttack");

            EventBus.Broadcast(this, "MeleeAttack");
        }

        protected override void OnAttackEnd () {
            base.OnAttackEnd();

            GoIdle();
        }

        public override bool ShouldAttackHit (RuntimeEntity e) {
            return base.ShouldAttackHit(e);
        }

        protected override void OnAttackInjureEntity (RuntimeEntity entity, Bounds impactArea, float damage) {
            base.OnAttackInjureEntity(entity, impactArea, damage);

            Game.SpawnCrushSpray(Vector2.Zero, impactArea);
        }

        public void OnFlinch (IHasAnchor source, int direction) {
            SetStrategy("Strategy_Flinch");
            // GoIdle is passed with the Hit animation. Meanwhile Strategy_Flinch holds her
            // velocity at zero.
            PlayAnimation("Hit", GoIdle);
            EventBus.Broadcast(this, "Flinch");
        }

        public override bool Vulnerable {
            get { return _Vulnerable; }
        }

        /// <summary>
        /// Example: 2 s after death the value is 1 − 2/5 = 0.6, and it reaches 0 at 5 s.
        /// </summary>
        public float Opacity {
            get {
                var now = LocalTime.Ticks;

                if (Dead) {
                    return 
                        1f -
                        (MathHelper.Clamp(
                            ((now - _DeadSince) / (float)TimeSpan.TicksPerSecond) /
                            DeathAnimationLength,
                            0, 1
                        )
                    );
                } else {
                    return 1f;
                }
            }
        }

        /// <summary>
        /// From opacity 1 to 0.5, MultiplyColor falls from 1 to 0 while AddColor stays at 1. From
        /// 0.5 to 0, AddColor falls from 1 to 0.
        /// </summary>
        public override void Draw (DrawFlags flags) {
            if (Dead) {
                float opacity = Opacity;

                var o = MathHelper.Clamp(opacity * 2, 0.0f, 1.0f);
                AddColor = new Color(o, o, o, o);

                opacity = MathHelper.Clamp((opacity - 0.5f) * 2, 0.0f, 1.0f);
                MultiplyColor = new Color(opacity, opacity, opacity, opacity);
            } else {
                MultiplyColor = Color.White;
            }

            base.Draw(flags);
        }
    }
}
