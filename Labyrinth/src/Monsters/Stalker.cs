/*
 * Controls a patrolling monster that walks between patrol-path nodes and targets Aram or fish,
 * biting live targets and eating dead ones. It also leaps while it has riders and flinches Aram
 * riders off when the level broadcasts ThrowRiders. Each frame, Update picks one behaviour by
 * priority: dead, eating, leaping, newly ridden, attacking, then hunting or patrolling. After that
 * it stops at ledges and advances the patrol node. Injure, MaybeAttack and MaybeEat set the
 * timestamps that Update compares against LocalTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Labyrinth.Framework;
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Util;
using Squared.Util.Event;
using LabyrinthModel;

namespace Labyrinth.Monsters {
    public class Stalker : Monster<LevelStalker> {
        /// <summary>
        /// Tuning values. Velocities are per frame, delays and durations are in seconds, and damage
        /// and recovery are in health points.
        /// </summary>
        public static Constant<float> HealthMax = 65f, 
            WalkVelocity = 1.5f, RunVelocity = 2f, FallSpeed = 6.7f,
            ObstructionWidth = 34*2, ObstructionHeight = 60f,
            AttackDelay = 2.25f, AttackDamageMin = 25f, AttackDamageMax = 30f,
            AttackSearchDistance = 50f, HungryDelay = 60f,
            EatDuration = 2f, EatDistance = 25f, 
            EatHealthRecovery = 15f, EatRecoveryDuration = 2.5f,
            FlinchSpeed = 9f, FlinchHold = 0.015f, FlinchDecay = 0.2f,
            BiteSpeed = 6.25f, BiteHold = 0.020f, BiteDecay = 0.21f,
            HealthPassiveRegen = 0.1f, HealthRegenDelayTime = 7f, HealthRegenRampTime = 4.0f,
            FlinchThreshold = 15f, FlinchThresholdDecay = 1.0f, ThreatMemoryTime = 30f;

        /// <summary>
        /// Index into LevelEntity.PatrolPath of the node the stalker is walking toward.
        /// </summary>
        [IsGameState]
        private int CurrentPathNode = 0;
        /// <summary>
        /// The timestamps start 9999 seconds in the past. Every "until" check is therefore already
        /// expired at spawn, and Hungry is true immediately.
        /// </summary>
        [IsGameState]
        public long LockFacingUntil = -9999 * Time.SecondInTicks;
        [IsGameState]
        public bool Eating = false, Leaping = false;
        [IsGameState]
        public long DeadSince = -9999 * Time.SecondInTicks;
        [IsGameState]
        public long LastAte = -9999 * Time.SecondInTicks;
        [IsGameState]
        public long StandUntil = -9999 * Time.SecondInTicks;
        /// <summary>
        /// The dead target being eaten. Update destroys it once EatDuration has passed.
        /// </summary>
        private RuntimeEntity EatingWhat = null;

        public Stalker (RuntimeLevel runtimeLevel, LevelStalker entity) : base(runtimeLevel, entity) {
            _Race = "Stalker";
            SpriteName = "Stalker";
            Standing = true;

            // Flinching only broadcasts a Flinch event.
            this.Flinch.OnFlinch = OnFlinch;
            FlipFacing = true;

            // The level's ThrowRiders trigger makes every Aram riding this stalker flinch.
            runtimeLevel.EventBus.Subscribe<TriggerInfo>(
                this, "ThrowRiders", (e, ti) => { ThrowRiders(); }
            );
        }

        public override void Initialize () {
            if (Dead) {
                PlayAnimation("Dead");
            } else {
                PlayAnimation("Idle");
            }

            // If ComputeStandingY finds a standing height lower on screen than the current
            // position, the stalker is moved down onto it. It is never moved up.
            var standingY = ComputeStandingY(Vector2.Zero, 64);
            if (standingY.HasValue && standingY.Value > Position.Y)
                Position = new Vector2(Position.X, standingY.Value);

            SetGravity(FallSpeed);

            base.Initialize();
        }

        /// <summary>
        /// Hungry once more than HungryDelay seconds have passed since LastAte. For example, eating
        /// at 10 s makes it hungry again after 70 s.
        /// </summary>
        public bool Hungry {
            get {
                long now = LocalTime.Ticks;
                long hungerPeriodTicks = (long)(HungryDelay * TimeSpan.TicksPerSecond);

                return now > (LastAte + hungerPeriodTicks);
            }
        }

        public override Vector2 Obstruction {
            get {
                return new Vector2(ObstructionWidth, ObstructionHeight);
            }
        }

        /// <summary>
        /// Past the end of the path, including an empty path, it returns the stalker's own
        /// position. Facing then becomes Math.Sign(0) = 0, so the stalker stands still.
        /// </summary>
        protected Vector2 CurrentPathNodePosition {
            get {
                if (CurrentPathNode >= LevelEntity.PatrolPath.Count)
                    return this.Position;

                return LevelEntity.PatrolPath[CurrentPathNode].Resolve(RuntimeLevel).Anchor;
            }
        }

        /// <summary>
        /// Riders that are not Aram are left alone.
        /// </summary>
        public void ThrowRiders () {
            foreach (var rider in _Riders.Keys) {
                Aram aram = rider as Aram;

                if (aram != null)
                    aram.Flinch.PerformFlinch(this);
            }
        }

        /// <summary>
        /// The target node and position are captured before movement so the node-advance check at
        /// the end can compare both sides of this frame's step.
        /// </summary>
        public override void Update () {
            var currentTarget = CurrentPathNodePosition;
            var previousPosition = this.Position;

            if (Dead) {
                _Velocity.X = 0;
            } else if (Eating) {
                _Velocity.X = 0;

                // Eating time is measured from LastAte, which MaybeEat sets when eating begins.
                var elapsed = TimeSpan.FromTicks(LocalTime.Ticks - LastAte);

                // After EatDuration (2 s) the corpse is destroyed, 15 health is recovered and the
                // stalker stands for EatRecoveryDuration (2.5 s).
                if (elapsed.TotalSeconds > EatDuration) {
                    if (EatingWhat != null)
                        EatingWhat.Destroy();

                    HealthPool.Recover(EatHealthRecovery);
                    Eating = false;
                    PlayAnimation("Eat to Idle");
                    StandUntil = LocalTime.Ticks + TimeSpan.FromSeconds(EatRecoveryDuration).Ticks;
                } else if (Game.FrameCycle(4)) {
                    if (EatingWhat != null) {
                        var splatter = Bounds.FromIntersection(Bounds, EatingWhat.Bounds);
                        if (splatter != null)
                            Game.SpawnCrushSpray(
                                new Vector2(Game.RNG.NextFloat(-1, 1), -1), splatter.Value
                            );
                    }
                }
            } else if (Leaping) {
                _Velocity.X = 0;
            } else if (_Riders.Count > 0) {
                // New riders start one leap. EndLeap, passed as the animation callback, clears
                // Leaping, and horizontal movement is held at zero until then.
                Leaping = true;
                PlayAnimation("Jump", EndLeap);
            } else if (Attacking) {
                _Velocity.X = 0;
            } else {
                RuntimeEntity attackTarget;
                bool standing = false;

                // A dead target is eaten if close enough, and a live one is bitten. In both cases
                // the stalker halts instead of walking.
                if (CanAttack(out attackTarget)) {
                    if (attackTarget.Dead) {
                        standing = MaybeEat(attackTarget);
                    } else {
                        standing = true;
                        MaybeAttack();
                    }
                } else if (LockFacingUntil < LocalTime.Ticks) {
                    // Without a target, the stalker turns toward the patrol node unless Injure has
                    // recently locked its facing.
                    Facing = Math.Sign((currentTarget.X - Position.X));
                }

                // StandUntil, set after eating, keeps the stalker still even when it would
                // otherwise walk.
                if (StandUntil > LocalTime.Ticks)
                    standing = true;

                if (standing) {
                    _Velocity.X = 0;
                } else if (Hungry) {
                    _Velocity.X = (float)RunVelocity * Facing;
                } else {
                    _Velocity.X = (float)WalkVelocity * Facing;
                }
            }

            // The step is tested at the position it would move to. A drop deeper than
            // MinFallHeight cancels horizontal movement, so the stalker stops at ledges. No fall
            // distance counts as 0.
            var fallDistance = GetFallDistance(this.Bounds.Translate(_Velocity));
            if (fallDistance.GetValueOrDefault() > (float)Game.MinFallHeight)
            {
                _Velocity.X = 0;
            }

            // Vertical velocity is cleared every frame; only horizontal motion is set here.
            _Velocity.Y = 0;

            base.Update();

            // The node is reached when the sign of the horizontal offset changes during this step,
            // including landing exactly on it (sign 0). With 3 nodes, index 2 advances and wraps
            // back to 0.
            if (Math.Sign(currentTarget.X - Position.X) != Math.Sign(currentTarget.X - previousPosition.X)) {
                CurrentPathNode = (CurrentPathNode + 1).Wrap(0, LevelEntity.PatrolPath.Count - 1);
            }
        }

        public override bool Injure (IHasAnchor source, float damage) {
            if (Dead)
                return false;

            // The Hit animation is skipped mid-attack so the bite animation is not interrupted.
            if (!Attacking)
                PlayAnimation("Hit");

            // ThreatenedBy is broadcast only when the source is not already remembered. The memory
            // lasts ThreatMemoryTime (30 s).
            if (!DoIRemember(source as RuntimeEntity)) {
                Remember(source as RuntimeEntity, TimeSpan.FromSeconds(ThreatMemoryTime).Ticks, "Threat");
                EventBus.Broadcast(this, "ThreatenedBy", source);
            }
            HealthPool.Injure(source, damage);

            // The stalker turns toward whoever hurt it and keeps that facing for 2 seconds,
            // overriding patrol facing.
            var attackVector = source.Anchor.X - Position.X;
            Facing = Math.Sign(attackVector);

            var now = LocalTime.Ticks;
            LockFacingUntil = now + 2 * TimeSpan.TicksPerSecond;
            // Being hit pulls the next bite forward to at most half the delay away. With
            // AttackDelay 2.25 s, LastAttack becomes at most now − 1.125 s, so MaybeAttack can
            // fire 1.125 s later. Math.Min never pushes an earlier attack later.
            LastAttack = Math.Min(LastAttack, now - (long)(TimeSpan.TicksPerSecond * AttackDelay * 0.5f));

            return true;
        }

        public void OnFlinch (IHasAnchor source, int direction) {
            EventBus.Broadcast(this, "Flinch");
        }

        protected override void OnDeath (IHasAnchor source) {
            DeadSince = LocalTime.Ticks;
            PlayAnimation("Die");
        }

        public override bool ShouldObstruct (ICollidable obj) {
            // Level geometry obstructs even a dead stalker. Otherwise a dead stalker blocks
            // nothing, and fish and other stalkers pass through.
            if (obj is IRuntimeGeometry)
                return true;

            if (Dead)
                return false;

            if (obj is Fish)
                return false;

            if (obj is Monsters.Stalker)
                return false;

            return base.ShouldObstruct(obj);
        }

        protected bool CanAttack (out RuntimeEntity attackTarget) {
            // Targets are checked in the order FindTargets returns them. The first Aram qualifies,
            // and a fish qualifies only if dead or while the stalker is hungry.
            foreach (var f in FindTargets(AttackSearchDistance)) {
                attackTarget = f;

                if (f is Aram)
                    return true;

                if (f is Fish) {
                    var fish = (Fish)f;

                    if (
                        (fish.Health <= 0) || Hungry
                    ) {
                        return true;
                    }
                }
            }

            // The out parameter must be assigned on every path, so it is null when nothing
            // qualifies.
            attackTarget = null;
            return false;
        }

        public void EndLeap () {
            Leaping = false;
        }

        public bool MaybeAttack () {
            var now = LocalTime.Ticks;
            var attackDelayTicks = (long)(AttackDelay * TimeSpan.TicksPerSecond);

            // Bites are spaced at least AttackDelay (2.25 s) apart, measured from LastAttack.
            if (now >= (LastAttack + attackDelayTicks)) {
                // Clearing inertia first makes the bite lunge, BiteSpeed in the facing direction,
                // start from a known state.
                Inertia.Reset();
                Inertia.ApplyForce(new Vector2(Facing * (float)BiteSpeed, 0), 0, BiteHold, BiteDecay, null);
                // Damage is a random value between AttackDamageMin and AttackDamageMax, that is 25
                // to 30.
                PerformAttack("Bite", "Back Teeth", "Front Teeth", 15, Game.RNG.NextFloat((float)AttackDamageMin, (float)AttackDamageMax), 0.5f);

                return true;
            } else {
                return false;
            }
        }

        public bool MaybeEat (RuntimeEntity target) {
            // Only horizontal distance counts. A corpse more than EatDistance (25) away is not
            // eaten, and the stalker keeps walking toward it.
            if (Math.Abs(target.Position.X - Position.X) > EatDistance)
                return false;

            LastAte = LocalTime.Ticks;
            Eating = true;
            EatingWhat = target;
            PlayAnimation("Idle to Eat");

            return true;
        }

        protected override void OnAttackBegin () {
            base.OnAttackBegin();

            EventBus.Broadcast(this, "Bite");
        }

        /// <summary>
        /// Bites never hurt other stalkers.
        /// </summary>
        public override bool ShouldAttackHit (RuntimeEntity e) {
            if (e is Stalker)
                return false;

            return base.ShouldAttackHit(e);
        }

        /// <summary>
        /// A spray with zero direction marks where the bite landed.
        /// </summary>
        protected override void OnAttackInjureEntity (RuntimeEntity entity, Bounds impactArea, float damage) {
            base.OnAttackInjureEntity(entity, impactArea, damage);
            Game.SpawnCrushSpray(new Vector2(), impactArea);
        }
    }
}
