/*
 * Drives the player character. Input handlers turn button events into attacks, combos, jumps, wall
 * jumps, slides, backdashes, ledge clings, mantles, interactions and grappling. Update then runs
 * input physics, motion and collision, interaction lookup, health, attack shapes, combat music and
 * the bounding-box refresh, in that order. Nearly all state is a set of public flags and
 * timestamps that other methods check, so starting a new action usually calls Cancel() first to
 * clear the others. Animation trigger events sent through EventBus (JumpLaunch, SlideLaunch,
 * ComboEnable and others) finish actions that input started, and death starts a teleport that
 * revives the character beside the companion entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Squared.Game;
using Squared.Game.Animation;
using Squared.Game.Input;
using Squared.Util;
using Squared.Util.Event;
using LabyrinthModel;
using Squared.Task;
using Microsoft.Xna.Framework.Graphics;
using Labyrinth.Render;
using Labyrinth.Framework;
using Labyrinth.Monsters;

namespace Labyrinth {
    /// <summary>
    /// The audio-emitter members are implemented explicitly near the end of the class. The health
    /// and chain roles are served by Health, Injure, BeginChain and EndChain.
    /// </summary>
    public class Aram : SpriteEntity, IHasHealth, IChainable, Framework.IAudioEmitter {
        /// <summary>
        /// The Crouch and Jump variants are derived from Punch or Slash by stance in AttemptAttack.
        /// PunchCombo and SlashCombo alternate with the plain Punch and Slash while a combo is
        /// running.
        /// </summary>
        public enum Attack {
            None,
            Punch,
            Slash,
            CrouchPunch,
            CrouchSlash,
            JumpPunch,
            JumpSlash,
            PunchCombo,
            SlashCombo
        }

        protected ICollidable _MantleTarget;
        protected ICollidable _ClingTarget;
        /// <summary>
        /// Sign (-1 or 1) of the side the held ledge is on. EndLedgeCling resets it to 0, and
        /// MaybeJump and MaybeMantle use it instead of stick input while clinging.
        /// </summary>
        protected int _ClingDirection;
        /// <summary>
        /// Set to the opposite of Facing when a backdash starts. CancelBackdash and GetFacing
        /// negate it again, so the character keeps looking the way it faced before dashing.
        /// </summary>
        protected int _BackdashDirection;
        protected int _WallJumpDirection;
        protected int _FlinchDirection;
        protected int _SlideDirection;
        /// <summary>
        /// Offset from the cling target's Anchor, not a world position. UpdateLedgeCling keeps
        /// steering toward Anchor plus this offset, so the character follows a moving ledge.
        /// </summary>
        protected Vector2 _ClingPosition;
        /// <summary>
        /// _MantleStartPosition is the camera focus before the mantle snap. _MantleOffset is the
        /// stand-up point relative to the mantle target's Anchor.
        /// </summary>
        protected Vector2 _MantleStartPosition, _MantleOffset;
        /// <summary>
        /// Computed in MaybeJump during the wind-up and applied only when the WallJumpLaunch
        /// animation trigger reaches WallJump_Launch.
        /// </summary>
        protected Vector2 _WallJumpVelocity;
        /// <summary>
        /// Only the Y component is used, by Jump_Launch. X is copied from the velocity at jump
        /// start but never read back.
        /// </summary>
        protected Vector2 _JumpVelocity;
        protected bool _Initialized;
        protected bool _LastCombatStatus;
        /// <summary>
        /// Refreshed once per UpdateMotion from CanFall(). Ledge clinging, hook detachment and
        /// swing deceleration read this cached value instead of probing again.
        /// </summary>
        protected bool _CanFall;
        /// <summary>
        /// True only while PerformAttack calls PlayAnimation. If Attack_End is reached during that
        /// call, the flag makes it return early, so the new attack is not reset to None.
        /// </summary>
        protected bool _InCombo;
        /// <summary>
        /// Set when jump is pressed and not consumed. It is cleared on release, by MaybeJump once a
        /// jump actually starts, and by teleport completion.
        /// </summary>
        protected bool _PendingJump;
        protected bool _PendingCrouch;
        /// <summary>
        /// _ShouldCancelSlide is a per-update countdown that ends a blocked slide when it reaches
        /// exactly zero. _WallJumpReversal holds the wall side of the last wall jump, and airborne
        /// input toward that side is mirrored in UpdateInput.
        /// </summary>
        protected int _ShouldCancelSlide, _WallJumpReversal;

        /// <summary>
        /// Overwritten every update by UpdateInteraction. It is null when no interactable overlaps
        /// the character's first collision shape.
        /// </summary>
        public IInteractable InteractionTarget;

        [IsGameState]
        protected float _TeleportStartTime, _TeleportEndTime;

        public bool InteractWindUp = true;
        /// <summary>
        /// Independent public flags rather than one state enum. Every action method checks a
        /// different subset of them, so a new flag usually needs clearing in Cancel() and in
        /// UpdateTeleport's reset.
        /// </summary>
        public bool JumpApex, LedgeClinging, WallJumping, Mantling, Teleporting, TeleportRecovering, WallJumpWindup, SlideWindup, SlideRecovering, JumpRecovering, InteractWindDown, Slowing, Interacting, ObstructedX, ObstructedY, Aiming, AimLocked, LockInput, NotRidingSurface;

        [IsGameState]
        public float FallDistance = 0;

        /// <summary>
        /// Nonzero while the matching Inertia force is active. Backdashing and Sliding are derived
        /// from these IDs, and Inertia.RemoveForce takes them by ref.
        /// </summary>
        protected long _BackdashID, _SlideID;
        
        /// <summary>
        /// ActiveAttack is None when idle. PreviousAttack drives the Punch/PunchCombo alternation,
        /// and PreviousBasicAttack detects repeated inputs for the duplication penalty.
        /// </summary>
        public Attack ActiveAttack, PreviousAttack, PreviousBasicAttack;
        /// <summary>
        /// ComboCounter is 1 for a lone attack, grows by one per successful combo follow-up and is
        /// reset to 0 by a botch or a report. ComboDuplicationCounter counts follow-ups that repeat
        /// the previous basic attack.
        /// </summary>
        public int ComboCounter, ComboDuplicationCounter;

        [IsGameState]
        public long LastCombatTime = -9999 * Time.SecondInTicks;
        [IsGameState]
        public long LastAttackTime = -9999 * Time.SecondInTicks;
        [IsGameState]
        public long LastSlideTime = -9999 * Time.SecondInTicks;
        public long LastComboEnableTime = -9999 * Time.SecondInTicks;
        public long ComboBotchedUntil = -9999 * Time.SecondInTicks;
        public long InvulnerableUntil = -9999 * Time.SecondInTicks;

        /// <summary>
        /// Non-null between BeginChain and EndChain. While it is set, ApplyMotion returns zero,
        /// UpdateMotion scales velocity by the slowed time scale, and Draw tints with the chain's
        /// colour.
        /// </summary>
        public AttackChain ChainLock;

        [IsGameState]
        public float LastHookTime = 0;

        // Primarily gameplay related motion
        public int Acceleration {
            get;
            set;
        }
        // Primarily visual motion indicator
        public int Motion {
            get;
            set;
        }
        public bool Crouching {
            get;
            set;
        }
        public bool Jumping {
            get;
            set;
        }
        /// <summary>
        /// True from a normal jump start until the JumpLaunch trigger applies the upward velocity.
        /// While set, the automatic fall start in UpdateMotion is suppressed.
        /// </summary>
        public bool JumpWindup {
            get;
            set;
        }
        /// <summary>
        /// Set during the descent by the landing prediction in UpdateMotion. Jump_RecoveryStart
        /// only acts when it is true.
        /// </summary>
        public bool JumpGoingToLand {
            get;
            set;
        }

        /// <summary>
        /// Null when no hook exists. UpdateInput removes the hook component and nulls this field
        /// once the hook is retracting and stopped.
        /// </summary>
        public GrapplingHook Hook;
        /// <summary>
        /// AttackChain is this character's own chain, used to injure entities it hits. It is
        /// separate from ChainLock, which is a chain handed in through BeginChain.
        /// </summary>
        public AttackChain AttackChain;
        /// <summary>
        /// Holds timed forces such as the backdash and slide pushes. UpdateMotion adds
        /// Inertia.Velocity, scaled by the material's horizontal limit, to Velocity each update.
        /// </summary>
        public Inertia Inertia;
        public HealthPool HealthPool;
        public Flinch Flinch;

        public ExperienceDisplay ExperienceDisplay;

        public LoopingCue AirborneSound;

        public override string Name {
            get {
                return "Aram";
            }
        }

        public int Index;

        /// <summary>
        /// Keyed by LocalTime seconds. They are used only while Interacting or InteractWindDown, to
        /// slide the drawn position and origin toward the interaction anchor and back.
        /// </summary>
        protected Curve<Vector2> _PositionTween = new Curve<Vector2>();
        protected Curve<Vector2> _OriginTween = new Curve<Vector2>();

        /// <summary>
        /// Pushed onto the camera stack for the duration of a mantle to hold the view still, and
        /// removed in EndMantle.
        /// </summary>
        protected LockCameraController _LockCamera = new LockCameraController();
        /// <summary>
        /// AimDirection is a unit vector from the stick, or NaN when there is no input. AimPosition
        /// is the hook's aim point, or NaN when there is no direction.
        /// </summary>
        public Vector2 AimDirection, AimPosition;

        /// <summary>
        /// Reusable query objects. Every search sets start and end and calls Reset() before passing
        /// the object to RuntimeLevel.ObstructionTest.
        /// </summary>
        internal EntityLineObstructionChecker _LineChecker = new EntityLineObstructionChecker();
        internal LedgeFinder _LedgeFinder = new LedgeFinder();
        internal InteractionCollisionVisitor _InteractionVisitor = new InteractionCollisionVisitor();

        public float ChainInjuryAccumulator {
            get;
            set;
        }

        /// <summary>
        /// Construction order matters. Flinch takes the Inertia instance and HealthPool takes the
        /// Flinch, so each must exist before the next is built.
        /// </summary>
        public Aram (RuntimeLevel runtimeLevel)
            : base(runtimeLevel) {
            ExperienceDisplay = new ExperienceDisplay(this);

            Inertia = new Inertia(this, LocalTime);
            AttackChain = new AttackChain(this, LocalTime);
            // Flinch reports back through OnFlinch and OnCancelFlinch, and HealthPool calls Die
            // through OnDeath.
            Flinch = new Flinch(this, Inertia) {
                OnFlinch = OnFlinch,
                OnCancelFlinch = OnCancelFlinch
            };

            HealthPool = new HealthPool(this, LocalTime) {
                Flinch = Flinch,
                OnDeath = Die
            };

            // Looping cue that UpdateAudio starts while Jumping and stops otherwise. Dispose
            // releases it.
            AirborneSound = new LoopingCue(this.Game.Audio, this, "Loops", "Aram Airborne");

            Position = new Vector2(0, 0);
            Velocity = new Vector2(0, 0);

            // The ray and ledge queries skip this entity so they do not hit the character's own
            // body.
            _LineChecker.ignoreObject = this;
            _LedgeFinder.ignoreObject = this;

            _DrawOrder = 1;
            _UpdateOrder = 1;

            // Sets an initial box. UpdateBoundingBox replaces it on every update with
            // marker-derived dimensions.
            SetBoundingBox(Obstruction.X, Obstruction.Y, false);

            // These events are raised by animation triggers on this entity. Each handler checks
            // its own wind-up or state flag, so a trigger that arrives after the action was
            // cancelled does nothing.
            EventBus.Subscribe(this, "WallJumpLaunch", delegate(EventInfo e, TriggerInfo ti) {
                WallJump_Launch();
            });
            EventBus.Subscribe(this, "JumpLaunch", delegate(EventInfo e, TriggerInfo ti) {
                Jump_Launch();
            });
            EventBus.Subscribe(this, "JumpRecoveryStart", delegate(EventInfo e, TriggerInfo ti) {
                Jump_RecoveryStart();
            });
            EventBus.Subscribe(this, "JumpRecoveryFinish", delegate(EventInfo e, TriggerInfo ti) {
                Jump_RecoveryFinish();
            });
            EventBus.Subscribe(this, "SlideLaunch", delegate(EventInfo e, TriggerInfo ti) {
                Slide_Launch();
            });
            EventBus.Subscribe(this, "Footstep", delegate(EventInfo e, TriggerInfo ti) {
                Footstep(ti);
            });
            EventBus.Subscribe(this, "ComboEnable", delegate (EventInfo e, TriggerInfo ti) {
                ComboEnable();
            });

            _Race = "Human";
            SpriteName = "Aram";
        }

        /// <summary>
        /// Derived from the force ID rather than stored, so removing the force ends the backdash
        /// state.
        /// </summary>
        public bool Backdashing {
            get {
                return _BackdashID != 0;
            }
        }

        /// <summary>
        /// Also true during SlideWindup, before Slide_Launch has applied the force.
        /// </summary>
        public bool Sliding {
            get {
                return (_SlideID != 0) || SlideWindup;
            }
        }

        public bool Flinching {
            get {
                return Flinch.IsActive;
            }
        }

        public Vector2 Obstruction {
            get;
            private set;
        }

        /// <summary>
        /// Sits CameraHeight (72) units above Position. Mantling and ledge-cling camera pans use
        /// the same offset.
        /// </summary>
        public Vector2 CameraFocus {
            get {
                return new Vector2(Position.X, Position.Y - (float)CameraHeight);
            }
        }

        /// <summary>
        /// Refused while flinching, dead, attacking or invulnerable. Otherwise it records the
        /// source, slows this entity's LocalTime to ChainedTimeScale (0.5), clears current actions
        /// and ends this character's own attack chain.
        /// </summary>
        public bool BeginChain (AttackChain source) {
            if (Flinching || this.Dead)
                return false;

            // We only do this at the beginning of a combo, not in the middle of an attack
            // Otherwise you can slow-mo your way out of the sustained attack state
            if (this.Attacking)
                return false;

            long now = LocalTime.Ticks;
            if (InvulnerableUntil >= now)
                return false;

            ChainLock = source;
            LocalTime.TimeScale = (float)ChainedTimeScale;
            Cancel();
            if (this.AttackChain.IsActive)
                this.AttackChain.End();
            return true;
        }

        /// <summary>
        /// Only the chain that began the lock can release it. The release also restores normal time
        /// scale.
        /// </summary>
        public bool EndChain (AttackChain source) {
            if (ChainLock != source)
                return false;

            ChainLock = null;
            LocalTime.TimeScale = 1.0f;
            return true;
        }

        /// <summary>
        /// Called by the ComboEnable animation trigger. It opens the combo window by stamping the
        /// time, unless a botch cooldown is running.
        /// </summary>
        internal void ComboEnable () {
            if (ComboBotchedStatus > 0)
                return;

            LastComboEnableTime = LocalTime.Ticks;
        }

        /// <summary>
        /// The window shrinks with combo length and repeats. Example: ComboCounter 3 and one
        /// duplication give 2×0.1 + 0.125 = 0.325, so the window is 0.4 − 0.325 = 0.075 s, clamped
        /// to the 0.025–0.4 s range.
        /// </summary>
        public float ComboAttackWindow {
            get {
                var speed = (ComboCounter - 1) * (float)ComboAttackWindowDecay;
                speed += (ComboDuplicationCounter * (float)ComboAttackWindowDuplicationPenalty);
                return MathHelper.Clamp((float)ComboAttackWindowMax - speed, (float)ComboAttackWindowMin, (float)ComboAttackWindowMax);
            }
        }

        /// <summary>
        /// Fraction of the botch cooldown still remaining, in 0..1, and 0 when no botch is active.
        /// Example: 0.55 s left of the 1.1 s cooldown gives 0.5.
        /// </summary>
        public float ComboBotchedStatus {
            get {
                var now = LocalTime.Ticks;
                var botchRemaining = ComboBotchedUntil - now;
                var result = MathHelper.Clamp((botchRemaining / (float)ComboAttackBotchCooldown) / Time.SecondInTicks, 0f, 1f);
                return result;
            }
        }

        /// <summary>
        /// 1 at the moment ComboEnable fires, falling linearly to 0 once ComboAttackWindow seconds
        /// pass. Example: with a 0.4 s window, 0.1 s later the value is 0.75.
        /// </summary>
        public float ComboWindowStatus {
            get {
                var now = LocalTime.Ticks;
                var elapsed = now - LastComboEnableTime;
                var result = 1f - MathHelper.Clamp(((float)elapsed / ComboAttackWindow) / Time.SecondInTicks, 0, 1);
                return result;
            }
        }

        /// <summary>
        /// A release only clears the pending flag. Presses are ignored while paused, input-locked
        /// or interacting.
        /// </summary>
        internal bool Input_Jump (InputControl c, InputEvent e) {
            if (e.Type == InputEventType.Release) {
                _PendingJump = false;
            }
            if (e.Type != InputEventType.Press)
                return false;
            if (Game.Paused)
                return false;
            if (LockInput)
                return false;
            if (Interacting)
                return false;

            // Pressing jump while crouched starts a slide instead of a jump.
            if (Crouching)
                return MaybeSlide();

            _PendingJump = true;
            return MaybeJump();
        }

        /// <summary>
        /// Only combos of two or more hits are announced as ComboEnd. The counter is reset to 0
        /// either way it is reported.
        /// </summary>
        protected void MaybeReportCombo () {
            if (ComboCounter > 1) {
                EventBus.Broadcast(this, "ComboEnd", ComboCounter);
                ComboCounter = 0;
            }
        }

        /// <summary>
        /// Stance first turns Punch or Slash into the crouch or jump variant. A follow-up inside
        /// the combo window extends the combo; a press outside it while an attack is still playing
        /// is ignored or botched; otherwise a fresh single attack starts.
        /// </summary>
        internal void AttemptAttack (Attack basicAttack) {
            if (Crouching) {
                switch (basicAttack) {
                    case Attack.Punch:
                        basicAttack = Attack.CrouchPunch;
                        break;
                    case Attack.Slash:
                        basicAttack = Attack.CrouchSlash;
                        break;
                }
            } else if (Jumping) {
                switch (basicAttack) {
                    case Attack.Punch:
                        basicAttack = Attack.JumpPunch;
                        break;
                    case Attack.Slash:
                        basicAttack = Attack.JumpSlash;
                        break;
                }
            }

            // Plain Punch becomes PunchCombo unless the last attack was PunchCombo, so repeated
            // punches alternate between the two animations. Slash alternates the same way, and
            // stance variants are passed through unchanged.
            Attack attack;
            attack = basicAttack;
            switch (basicAttack) {
                case Attack.Punch:
                    if (PreviousAttack != Attack.PunchCombo)
                        attack = Attack.PunchCombo;
                    break;
                case Attack.Slash:
                    if (PreviousAttack != Attack.SlashCombo)
                        attack = Attack.SlashCombo;
                    break;
            }

            // On a successful follow-up, repeating the same basic attack raises the duplication
            // count, which narrows the next window by 0.125 s. If the combo failed but an attack
            // is still active, the press is dropped.
            if (PerformCombo(attack)) {
                if (basicAttack == PreviousBasicAttack) {
                    ComboDuplicationCounter += 1;
                }
                PreviousBasicAttack = basicAttack;
                return;
            } else if (ActiveAttack != Attack.None)
                return;

            // Starting a fresh attack closes any previous combo, so ComboEnd is reported before
            // the counters restart at 1.
            MaybeReportCombo();

            ComboCounter = 1;
            ComboDuplicationCounter = 0;
            PreviousBasicAttack = basicAttack;
            PerformAttack(basicAttack);
        }

        /// <summary>
        /// Broadcasts the attack name, plays the attack animation with Attack_End as its completion
        /// callback, and records the attack kinds used by AttemptAttack.
        /// </summary>
        internal void PerformAttack (Attack attack) {
            Cancel();

            // Math.Max keeps LastAttackTime from moving backward.
            LastAttackTime = Math.Max(LocalTime.Ticks, LastAttackTime);

            EventBus.Broadcast(this, attack.ToString(), null);

            // Animation speed comes from AttackSpeed, so longer combos play faster and a botch
            // slows them.
            Animator.SetSpeed(AttackSpeed);
            _InCombo = true;
            PlayAnimation(attack.ToString(), Attack_End);
            _InCombo = false;

            // PreviousAttack is what AttemptAttack compares against to alternate the plain and
            // combo variants.
            if ((ActiveAttack == Attack.None))
                PreviousAttack = attack;
            else
                PreviousAttack = ActiveAttack;
            ActiveAttack = attack;
        }

        /// <summary>
        /// Repeat presses are dropped. The same button is tried as an interaction first, and only
        /// falls through to a punch when no interaction is started or ended.
        /// </summary>
        internal bool Input_Attack (InputControl c, InputEvent e) {
            if (e.Type == InputEventType.RepeatPress)
                return false;
            if (Game.Paused)
                return false;
            if (LockInput)
                return false;

            if (Interact(c, e))
                return true;

            if (Flinching)
                return false;

            // Releases are consumed but do nothing, so a release cannot fall through to other
            // bindings.
            if (e.Type == InputEventType.Press) {
                AttemptAttack(Attack.Punch);
                return true;
            } else if (e.Type == InputEventType.Release) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the window is open. In that case the counter grows, the attack
        /// starts, and the window is closed by pushing the enable time back by a full window
        /// length.
        /// </summary>
        internal bool PerformCombo (Attack attack) {
            if (ComboBotchedStatus > 0)
                return false;

            if (ComboWindowStatus > 0) {
                ComboCounter += 1;
                PerformAttack(attack);
                // Moving the enable time back by the current window makes ComboWindowStatus read 0
                // until the next ComboEnable trigger, so one trigger allows exactly one follow-up.
                LastComboEnableTime -= TimeSpan.FromSeconds(ComboAttackWindow).Ticks;
                return true;
            } else if (ActiveAttack != Attack.None) {
                // Pressing while an attack is playing but outside the window botches the combo,
                // which starts the cooldown and zeroes both counters.
                BotchedCombo();
                ComboCounter = 0;
                ComboDuplicationCounter = 0;
            }
            return false;
        }

        /// <summary>
        /// Example: ComboCounter 4 and no botch give 1 + 3×0.11 = 1.33. ComboCounter 1 with a botch
        /// gives 1 − 0.25 = 0.75. The result is clamped to 0.66–1.66.
        /// </summary>
        protected float AttackSpeed {
            get {
                var result = 1.0f;

                var botchedBonus = 0f;
                if (ComboBotchedStatus > 0)
                    botchedBonus += (float)ComboAttackBotchSpeedPenalty;

                result = MathHelper.Clamp(result + ((ComboCounter - 1) * (float)ComboAttackSpeedBonus) - botchedBonus, (float)AttackSpeedMin, (float)AttackSpeedMax);
                return result;
            }
        }

        /// <summary>
        /// Completion callback for attack animations. It clears the attack, restores normal
        /// animation speed and returns to the stance animation (Jump, Crouch or Stand).
        /// </summary>
        protected void Attack_End () {
            if (_InCombo)
                return;
            LastAttackTime = Math.Max(LocalTime.Ticks, LastAttackTime);
            ActiveAttack = Attack.None;
            Animator.SetSpeed(1);
            if (Jumping)
                PlayAnimation("Jump");
            else if (Crouching)
                PlayAnimation("Crouch");
            else
                PlayAnimation("Stand");
        }

        /// <summary>
        /// Common reset before most new actions. It ends backdash, flinch and slide through their
        /// own cancel methods so their facing fix-ups run, clears the attack hit list and transient
        /// flags, and releases a ledge cling.
        /// </summary>
        protected void Cancel () {
            CancelBackdash();
            CancelFlinch();
            CancelSlide();

            _AttackHitList.Clear();
            ActiveAttack = Attack.None;
            Mantling = false;
            WallJumpWindup = false;
            InteractWindDown = false;
            InteractWindUp = false;
            JumpWindup = false;
            JumpApex = false;
            JumpGoingToLand = false;
            JumpRecovering = false;
            if (LedgeClinging)
                EndLedgeCling();
        }

        /// <summary>
        /// Removing the force zeroes _BackdashID. Facing is set back to the pre-dash direction
        /// because the dash stored its opposite.
        /// </summary>
        protected void CancelBackdash () {
            if (!Backdashing)
                return;

            Inertia.RemoveForce(ref _BackdashID);
            Facing = -_BackdashDirection;
        }

        /// <summary>
        /// A slide always ends in a crouch. The phasing set elsewhere is turned off, the force is
        /// removed, the countdown is cleared and the Slide to Crouch animation plays.
        /// </summary>
        protected void CancelSlide () {
            if (!Sliding)
                return;

            _ShouldCancelSlide = 0;

            Phasing = false;
            Inertia.RemoveForce(ref _SlideID);
            Facing = _SlideDirection;
            SlideWindup = false;
            Crouching = true;
            Animator.SetSpeed(1f);
            PlayAnimation("Slide to Crouch");
        }

        protected void CancelFlinch () {
            if (Flinch.IsActive)
                Flinch.Cancel();
        }

        /// <summary>
        /// Faces away from the stored flinch direction, matching what GetFacing shows during the
        /// flinch.
        /// </summary>
        protected void OnCancelFlinch () {
            Facing = -_FlinchDirection;
        }

        /// <summary>
        /// Always consumes the event unless paused, even when the slide is refused.
        /// </summary>
        internal bool Input_Slide (InputControl c, InputEvent e) {
            if (Game.Paused)
                return false;

            if (e.Type == InputEventType.Press)
                MaybeSlide();

            return true;
        }

        /// <summary>
        /// Refused while already dashing, flinching, airborne, input-locked or interacting. A
        /// running slide is cancelled so the dash replaces it.
        /// </summary>
        internal bool Input_Backdash (InputControl c, InputEvent e) {
            if (Game.Paused)
                return false;
            if (Backdashing)
                return false;
            if (Flinching)
                return false;
            if (Jumping)
                return false;
            if (LockInput)
                return false;
            if (Interacting)
                return false;

            if (e.Type == InputEventType.Press) {
                if (Sliding)
                    CancelSlide();

                ActiveAttack = Attack.None;

                _BackdashDirection = -Facing;
                // Pushes at BackdashSpeed (11) opposite to the facing, with the hold and decay
                // tuning values, and passes CancelBackdash as the callback.
                _BackdashID = Inertia.ApplyForce(new Vector2(_BackdashDirection * (float)BackdashSpeed, 0), 0, (float)BackdashHold, (float)BackdashDecay, CancelBackdash);

                // Dust spawns 6 units ahead of the feet, with a size of half the obstruction width
                // (23 at the default width of 46).
                Dust(Position + new Vector2(Facing * 6, 0), (int)Math.Floor(Obstruction.X * 0.5f), 0.8f);

                EventBus.Broadcast(this, "Backdash", TriggerContext);
                PlayAnimation("Backdash");
            }

            return true;
        }

        /// <summary>
        /// A slide becomes cancellable only SlideWarmup (0.5 s) after it started. Until then the
        /// blocked-slide countdown in UpdateMotion is not decremented.
        /// </summary>
        protected bool CanCancelSlide () {
            var now = LocalTime.Ticks;
            return (now - LastSlideTime) >= TimeSpan.FromSeconds((float)SlideWarmup).Ticks;
        }

        /// <summary>
        /// Refused in any busy state and within SlideCooldown (1 s) of the last slide; a press 0.8
        /// s after the previous slide fails. Success enters the wind-up, and the push is applied
        /// later by Slide_Launch.
        /// </summary>
        protected bool MaybeSlide () {
            var now = LocalTime.Ticks;
            if (LockInput)
                return false;
            if (Backdashing)
                return false;
            if (Flinching)
                return false;
            if (Jumping)
                return false;
            if (Sliding)
                return false;
            if (Interacting)
                return false;

            if ((now - LastSlideTime) < TimeSpan.FromSeconds((float)SlideCooldown).Ticks)
                return false;

            Cancel();

            Crouching = true;
            SlideWindup = true;
            // Held stick direction wins. With no horizontal input the slide goes the way the
            // character faces.
            _SlideDirection = GetInputDirection();
            if (_SlideDirection == 0)
                _SlideDirection = Facing;
            LastSlideTime = now;

            Dust(Position + new Vector2(Facing * 6, 0), (int)Math.Floor(Obstruction.X * 0.5f), 0.8f);

            EventBus.Broadcast(this, "Slide", TriggerContext);
            Animator.SetSpeed(AttackSpeed);
            PlayAnimation("Slide");

            return true;
        }

        /// <summary>
        /// Runs on the SlideLaunch animation trigger and does nothing unless the wind-up is still
        /// pending, so a slide cancelled during the wind-up never launches.
        /// </summary>
        protected void Slide_Launch () {
            if (!SlideWindup)
                return;

            // Clearing the hit list lets the slide damage entities that an earlier attack already
            // hit.
            _AttackHitList.Clear();
            Crouching = true;
            SlideWindup = false;
            _ShouldCancelSlide = 0;
            _SlideID = Inertia.ApplyForce(new Vector2(_SlideDirection * (float)SlideSpeed, 0), 0, (float)SlideHold, (float)SlideDecay, CancelSlide);
        }

        /// <summary>
        /// In a fluid, spawns a contact spray over a box 2·sz wide and 6 tall with opacity raised
        /// by 20%. Elsewhere it spawns a smoke puff.
        /// </summary>
        internal void Dust (Vector2 position, int sz, float opacity) {
            if (_Fluid != null) {
                _Fluid.SpawnContactSpray(new Bounds(position - new Vector2(sz, 3), position + new Vector2(sz, 3)), opacity * 1.2f);
            } else {
                Game.SpawnSmokePuff(position, sz, opacity);
            }
        }

        /// <summary>
        /// Picks the label sent with Start/StopInteracting events: an event source's category name
        /// first, then an object name, then the target's interact legend.
        /// </summary>
        protected string GetInteractContext (IInteractable target) {
            var ev = target as IEventSource;
            if (ev != null)
                return ev.CategoryName;

            var nm = target as INamedObject;
            if (nm != null)
                return nm.Name;

            return target.GetInteractLegend();
        }

        /// <summary>
        /// Interaction needs a target and a neutral standing state. Jumping, landing recovery,
        /// sliding, crouching, backdashing, flinching and attacking all block it.
        /// </summary>
        protected bool CanInteract () {
            if (InteractionTarget == null)
                return false;
            if (Jumping || JumpRecovering)
                return false;
            if (Sliding || SlideRecovering)
                return false;
            if (Crouching)
                return false;
            if (Backdashing)
                return false;
            if (Flinching)
                return false;
            if (ActiveAttack != Attack.None)
                return false;
            return true;
        }

        /// <summary>
        /// Press and RepeatPress start an interaction when none is running, and Release ends one.
        /// Other event types, or the wrong state, return false so the attack handler can treat the
        /// press as an attack.
        /// </summary>
        internal bool Interact (InputControl c, InputEvent e) {
            if (Game.Paused)
                return false;
            if (Aiming)
                return false;
            if (LockInput)
                return false;

            if (CanInteract() || Interacting) {
                if ((e.Type == InputEventType.Press) && !Interacting) {
                    BeginInteract();
                } else if ((e.Type == InputEventType.RepeatPress) && !Interacting) {
                    BeginInteract();
                } else if ((e.Type == InputEventType.Release) && Interacting) {
                    EndInteract(InteractionTarget);
                } else
                    return false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts the interaction animation and tweens the drawn position from the current spot to
        /// the target's anchor, and the origin to the new animation's Object Origin marker, over
        /// InteractTweenLength (0.33 s).
        /// </summary>
        internal bool BeginInteract () {
            if (Interacting || !InteractionTarget.CanInteract(this))
                return false;

            Cancel();

            var now = (float)LocalTime.Seconds;
            // HACK: Everything's always center-anchored, so this should be okay
            var startOrigin = base.GetDrawOrigin(Animator.Frame);
            var startPos = Position;
            var endPos = startPos;
            var endOrigin = startOrigin;
            var doInteract = true;

            // Targets with an anchor pull the character's drawn position onto that anchor.
            var ifAnchor = InteractionTarget as IHasAnchor;
            if (ifAnchor != null)
                endPos = ifAnchor.Anchor;

            // The switch animation depends on the switch state, inverted when facing left; facing
            // left also shifts the end point 3.5 units left. Clearing LockAngle releases any angle
            // left from an earlier interaction.
            if (InteractionTarget is RuntimeSwitch) {
                var kInteractionTarget = InteractionTarget as RuntimeSwitch;
                var turnOnTarget = kInteractionTarget.State;
                if (Facing < 0) {
                    turnOnTarget = !turnOnTarget;
                    endPos.X -= 3.5f;
                }
                kInteractionTarget.LockAngle = null;
                if (turnOnTarget)
                    PlayAnimation("Stand to Switch Off");
                else
                    PlayAnimation("Stand to Switch On");
            } else if (InteractionTarget is RuntimeCrank) {
                // Cranks start interacting only when the Stand to Crank animation completes,
                // because InnerBeginInteract is the completion callback. InteractWindUp marks that
                // wait.
                var kInteractionTarget = InteractionTarget as RuntimeCrank;
                kInteractionTarget.LockAngle = null;
                if (Facing < 0) {
                    PlayAnimation("Stand to Crank Reverse", InnerBeginInteract);
                } else {
                    PlayAnimation("Stand to Crank", InnerBeginInteract);
                }
                doInteract = false;
            }

            Interacting = true;

            if (doInteract)
                InnerBeginInteract();
            else {
                InteractWindUp = true;
            }

            // Advancing the animator makes the new animation's frame current, so the Object Origin
            // marker is read from it and not from the old pose.
            Animator.Update();
            var endOriginRef = ResolveMarker("Object Origin");
            if (endOriginRef != null)
                endOrigin = endOriginRef.Value;

            // Both curves get a key now and one at now + 0.33 s. Clamp then limits them to that
            // span, so GetDrawPosition and GetDrawOrigin hold the end values afterward.
            _PositionTween[now] = Position;
            _PositionTween[now + (float)InteractTweenLength] = endPos;
            _OriginTween[now] = startOrigin;
            _OriginTween[now + (float)InteractTweenLength] = endOrigin;
            _PositionTween.Clamp(now, now + (float)InteractTweenLength);
            _OriginTween.Clamp(now, now + (float)InteractTweenLength);

            return true;
        }

        /// <summary>
        /// Clears the wind-up, announces the interaction and notifies the target. BeginInteract
        /// calls it directly, or defers it for cranks.
        /// </summary>
        protected void InnerBeginInteract () {
            InteractWindUp = false;
            EventBus.Broadcast(this, "StartInteracting", GetInteractContext(InteractionTarget));
            InteractionTarget.BeginInteract(this);
        }

        /// <summary>
        /// Plays the exit animation for the target type, notifies listeners and the target, and
        /// drops Interacting at once. The switch paths chain through EndOfSwitchOff or
        /// EndOfSwitchOn before UnsetInteracting.
        /// </summary>
        internal bool EndInteract (IInteractable target) {
            if (Interacting) {
                InteractWindDown = true;

                if (target is RuntimeSwitch) {
                    var kTarget = target as RuntimeSwitch;
                    var targetState = kTarget.State;
                    if (Facing < 0)
                        targetState = !targetState;
                    if (targetState)
                        PlayAnimation("Switch Off", EndOfSwitchOff);
                    else
                        PlayAnimation("Switch On", EndOfSwitchOn);
                } else if (target is RuntimeCrank) {
                    var kTarget = target as RuntimeCrank;
                    kTarget.LockAngle = null;
                    InteractingEndTween();
                    PlayAnimation("Crank to Stand", UnsetInteracting);
                } else {
                    InteractingEndTween();
                    UnsetInteracting();
                }

                EventBus.Broadcast(this, "StopInteracting", GetInteractContext(target));
                target.EndInteract(this);
                // Interacting goes false immediately, but InteractWindDown stays true until
                // UnsetInteracting. During that time the tweened draw position is kept, crouching
                // is blocked and facing is frozen.
                Interacting = false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Completion callback for the Switch Off animation. It releases the switch angle, starts
        /// the tween back and plays the return-to-stand animation, which ends the wind-down.
        /// </summary>
        protected void EndOfSwitchOff () {
            var kTarget = InteractionTarget as RuntimeSwitch;
            if (kTarget != null)
                kTarget.LockAngle = null;

            InteractingEndTween();
            PlayAnimation("Switch Off to Stand", UnsetInteracting);
        }

        protected void EndOfSwitchOn () {
            var kTarget = InteractionTarget as RuntimeSwitch;
            if (kTarget != null)
                kTarget.LockAngle = null;

            InteractingEndTween();
            PlayAnimation("Switch On to Stand", UnsetInteracting);
        }

        /// <summary>
        /// Adds keys returning to the real Position and the animation's own origin one tween length
        /// from now, then limits both curves to that span.
        /// </summary>
        protected void InteractingEndTween () {
            var now = (float)LocalTime.Seconds;

            _PositionTween[now + (float)InteractTweenLength] = Position;
            _OriginTween[now + (float)InteractTweenLength] = base.GetDrawOrigin(Animator.Frame);
            _PositionTween.Clamp(now, now + (float)InteractTweenLength);
            _OriginTween.Clamp(now, now + (float)InteractTweenLength);
        }

        /// <summary>
        /// Final step of every interaction exit path. It clears all three interaction flags so
        /// drawing and movement return to normal.
        /// </summary>
        protected void UnsetInteracting () {
            InteractWindUp = false;
            InteractWindDown = false;
            Interacting = false;
        }

        /// <summary>
        /// While interacting or winding down, the sprite is drawn at the tweened position rather
        /// than the physics position.
        /// </summary>
        protected override Vector2 GetDrawPosition () {
            if (Interacting || InteractWindDown) {
                var now = (float)LocalTime.Seconds;
                return _PositionTween[now];
            } else
                return base.GetDrawPosition();
        }

        protected override Vector2 GetDrawOrigin (int frameIndex) {
            if (Interacting || InteractWindDown) {
                var now = (float)LocalTime.Seconds;
                return _OriginTween[now];
            } else
                return base.GetDrawOrigin(frameIndex);
        }

        /// <summary>
        /// Up tries a mantle first. If no mantle starts, it talks to the companion when overlapping
        /// it outside combat, and otherwise asks it for assistance.
        /// </summary>
        internal bool Input_Up (InputControl c, InputEvent e) {
            if (Game.Paused)
                return false;
            if (Aiming)
                return false;
            if (LockInput)
                return false;

            var bounds = RuntimeLevel.Players.Kimiya.Bounds;
            if ((e.Type == InputEventType.Press) && !MaybeMantle()) {
                if (bounds.Intersects(this.Bounds) && !CombatStatus) {
                    Game.Kimiya.Talk(this);
                } else {
                    Game.Kimiya.RequestAssistance(this);
                }
            }

            return true;
        }

        /// <summary>
        /// Airborne simply mirrors Jumping; grappling is not counted as airborne here.
        /// </summary>
        protected override bool Airborne {
            get {
                return Jumping;
            }
        }

        /// <summary>
        /// Running means horizontal speed above half RunSpeed, which is more than 4.25.
        /// </summary>
        public bool Running {
            get {
                return Math.Abs(Velocity.X) > ((float)RunSpeed * 0.5f);
            }
        }

        public bool Attacking {
            get {
                return ActiveAttack != Attack.None;
            }
        }

        public PlayerController Controller {
            get {
                return Game.PlayerController;
            }
        }

        /// <summary>
        /// Fluids obstruct except while invulnerable. The character never collides with another
        /// Aram, the companion, Fish or DrownedQueen, and every other object obstructs.
        /// </summary>
        public override bool ShouldObstruct (ICollidable obj) {
            if (obj is RuntimeFluid) {
                var now = LocalTime.Ticks;
                if (InvulnerableUntil >= now)
                    return false;
                return true;
            }
            else if (obj is Aram)
                return false;
            else if (obj is Kimiya)
                return false;
            else if (obj is Monsters.Fish)
                return false;
            else if (obj is Monsters.DrownedQueen)
                return false;
            else
                return true;
        }

        protected virtual bool StartAiming () {
            if (Game.Paused)
                return false;
            Aiming = true;
            return true;
        }

        /// <summary>
        /// Releasing aim fires the hook toward the last AimDirection computed by UpdateAim.
        /// </summary>
        protected virtual bool StopAiming () {
            Aiming = false;
            LaunchHook();
            return true;
        }

        /// <summary>
        /// Returns -1, 0 or 1. If Left and Right are both held, Left wins.
        /// </summary>
        protected int GetInputDirection () {
            int direction;
            if (Controller.GetControlState("Left"))
                direction = -1;
            else if (Controller.GetControlState("Right"))
                direction = 1;
            else
                direction = 0;
            return direction;
        }

        protected bool FindObstruction (Vector2 p1, Vector2 p2) {
            ICollidable result = null;
            return FindObstruction(p1, p2, out result);
        }

        /// <summary>
        /// Tests a line against all obstruction kinds and returns the first object it hits.
        /// </summary>
        protected bool FindObstruction (Vector2 p1, Vector2 p2, out ICollidable result) {
            _LineChecker.start = p1;
            _LineChecker.end = p2;
            _LineChecker.Reset();

            result = RuntimeLevel.ObstructionTest(_LineChecker, ObstructionFlags.All);
            return (result != null);
        }

        /// <summary>
        /// Like FindObstruction but restricted to level geometry, so ledges are never found on
        /// entities.
        /// </summary>
        protected bool FindLedge (Vector2 p1, Vector2 p2, out ICollidable result) {
            _LedgeFinder.start = p1;
            _LedgeFinder.end = p2;
            _LedgeFinder.Reset();

            result = RuntimeLevel.ObstructionTest(_LedgeFinder, ObstructionFlags.Geometry);
            return (result != null);
        }

        /// <summary>
        /// Casts horizontal rays from the body centre line out to half the width plus
        /// WallJumpDistance (23 + 6 = 29 units at default size), at heights from 10% up to about
        /// 60% of the obstruction height. Any hit counts as a wall.
        /// </summary>
        protected bool UpAgainstWall (int direction) {
            var size = Obstruction * new Vector2(direction * 0.5f, 1f);
            var p1 = Position;
            var p2 = Position + new Vector2((direction * (float)WallJumpDistance) + size.X, 0f);

            for (float m = 0.1f; m <= 0.6f; m += 0.1f) {
                p1.Y = Position.Y - (size.Y * m);
                p2.Y = p1.Y;

                if (FindObstruction(p1, p2))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// While held in a chain, running an own attack chain or dead, no motion is applied.
        /// </summary>
        public override Vector2 ApplyMotion (Vector2 velocity, bool standing) {
            if (ChainLock != null || this.AttackChain.IsActive || Dead)
                return new Vector2(0, 0);
            else
                return base.ApplyMotion(velocity, standing);
        }

        /// <summary>
        /// Scans upward one unit at a time between LedgeClingHeightMin (54) and LedgeClingHeightMax
        /// (87) above the feet. Short rays reaching 27 units forward find the wall face; after the
        /// first hit, longer rays of 85% width look for open space over the top.
        /// </summary>
        protected bool UpAgainstLedge (int direction, out ICollidable ledge) {
            ledge = null;
            ICollidable hit;

            var size = Obstruction;
            float forwardDistance = direction * ((float)LedgeClingDistance + (size.X * 0.5f)),
              backwardDistance = direction * size.X * 0.85f,
              scanStart = (float)LedgeClingHeightMin, scanEnd = (float)LedgeClingHeightMax;
            var p1 = Position;
            var p2 = Position;

            bool wallFound = false;
            bool result;

            for (float m = scanStart; m < scanEnd; m += 1f) {
                p2.Y = p1.Y = Position.Y - m;
                // Once a wall has been found, the first height whose ray is clear marks the top of
                // the ledge and returns true at once. Rays that still hit keep updating the chosen
                // ledge, preferring clingable objects.
                if (wallFound) {
                    p2.X = p1.X + backwardDistance;
                    bool searchResult = FindLedge(p1, p2, out hit);
                    if (hit is IClingable)
                        ledge = hit;
                    else
                        ledge = ledge ?? hit;

                    if (!searchResult) {
                        return true;
                    }
                    continue;
                }

                // Before a wall is found, each forward ray replaces the candidate ledge unless
                // that would swap a clingable hit for a non-clingable one.
                p2.X = p1.X + forwardDistance;

                bool wallHit = FindLedge(p1, p2, out hit);
                if (hit != null) {
                    if ((!(ledge is IClingable)) || (hit is IClingable))
                        ledge = hit;
                }
                if (wallHit) {
                    wallFound = true;
                }
            }

            {
                // Reached only if no clear space appeared over a wall in the scan range. The
                // result then depends on the candidate being clingable, and it is rejected when
                // its top lies above the scanned range.
                var kLedge = ledge as IClingable;
                if (kLedge != null) {
                    {
                        var ihb = kLedge as IHasBounds;
                        if (ihb != null) {
                            var bounds = ihb.Bounds;
                            // HACK: Slopes can make you slip off them if you're clinging too high
                            if (bounds.TopLeft.Y < (Position.Y - scanEnd))
                                result = false;
                            else
                                result = kLedge.Clingable;
                        } else
                            result = kLedge.Clingable;
                    }
                } else
                    result = false;
            }

            return result;
        }

        /// <summary>
        /// Clinging needs horizontal input, Down not held, and movement toward the input (unless
        /// already clinging, so holding still does not drop the cling). It also needs no wall-jump
        /// wind-up, open space below, and a ledge found by UpAgainstLedge.
        /// </summary>
        protected bool CanLedgeCling (out ICollidable ledge) {
            ledge = null;

            var direction = GetInputDirection();
            if (Controller.GetControlState("Down"))
                return false;
            if (direction == 0)
                return false;
            if (!LedgeClinging && (Math.Sign(Velocity.X) != Math.Sign(direction)))
                return false;
            if (WallJumpWindup)
                return false;
            if (!_CanFall)
                return false;
            if (UpAgainstLedge(direction, out ledge))
                return true;

            return false;
        }

        protected bool CanUnCrouch () {
            // HACK: Forcing the height guarantees we've yet to set the height this frame
            return !Crouching || CanSetBoundingBox((float)ObstructionWidth, (float)ObstructionHeight);
        }

        /// <summary>
        /// Crouching is blocked in any airborne, dashing, flinching, aiming, input-locked or
        /// interaction state, and while paused.
        /// </summary>
        protected bool CanCrouch () {
            if (Game.Paused)
                return false;
            if (Aiming)
                return false;
            if (Jumping)
                return false;
            if (Backdashing)
                return false;
            if (Flinching)
                return false;
            if (LockInput)
                return false;
            if (Interacting || InteractWindDown)
                return false;
            return true;
        }

        /// <summary>
        /// Falling is possible when nothing obstructs the point MinFallHeight below the feet and
        /// the character is not riding anything.
        /// </summary>
        protected bool CanFall () {
            if (FindObstructionAt(Position + new Vector2(0, (float)Game.MinFallHeight), false) != null)
                return false;
            if (_Riding.Count > 0)
                return false;

            return true;
        }

        /// <summary>
        /// Needs a ledge cling or a wall in the facing or input direction, and no grapple or input
        /// lock. It finds a free spot on top of the wall, confirms solid non-entity footing under
        /// that spot and starts the mantle there.
        /// </summary>
        protected bool MaybeMantle () {
            if (Jumping && !LedgeClinging)
                return false;
            if (Grappling)
                return false;
            if (LockInput)
                return false;

            int direction;
            if (LedgeClinging) {
                direction = _ClingDirection;
            } else {
                direction = GetInputDirection();
                if (direction == 0)
                    direction = Facing;

                if (!UpAgainstWall(direction))
                    return false;
            }

            var size = Obstruction;
            var p1 = Position;
            var p2 = Position;

            bool wallFound = false;
            float bottomProjection = direction * (size.X * 0.95f),
              scanStart = (float)MantleHeightMin, scanEnd = (float)MantleHeightMax;
            // Rays of 95% width are cast upward from MantleHeightMin (40) to MantleHeightMax
            // (100). After the first hit, the scan stops at the first clear height, which leaves
            // p1 at the lip of the wall.
            for (float m = scanEnd, i = scanStart; i < m; i += 1f) {
                p2.Y = p1.Y = Position.Y - i;
                p2.X = p1.X + bottomProjection;

                if (wallFound) {
                    if (FindObstruction(p1, p2))
                        continue;
                    else
                        break;
                }

                if (FindObstruction(p1, p2))
                    wallFound = true;
            }

            // The stand-up point is just past half the width, plus one unit, beyond the lip. If
            // that point is itself obstructed, the mantle is refused.
            p2 = p1 + new Vector2((direction * size.X * 0.5f) + direction, 0);
            if (FindObstructionAt(p2, false) != null)
                return false;

            ICollidable mantleTarget = null;
            // A ray from the stand-up point, a third of the width forward and the full height
            // down, must hit the surface to stand on. That hit becomes the mantle target.
            if (!FindObstruction(p2, p2 + new Vector2(direction * (size.X * 0.33f), size.Y), out mantleTarget))
                return false;
            if (mantleTarget is RuntimeEntity)
                return false;

            p1 = Position - mantleTarget.Anchor;
            p2 -= mantleTarget.Anchor;

            // p2 was made relative to the target's Anchor, so the mantle still lands correctly if
            // the target moves.
            BeginMantle(mantleTarget, p2);
            return true;
        }

        /// <summary>
        /// Locks input and the camera, snaps the character onto the target, starts riding it when
        /// it is rideable, and lets the Mantle animation's wrapper call EndMantle when it finishes.
        /// </summary>
        protected void BeginMantle (ICollidable mantleTarget, Vector2 targetPosition) {
            Jumping = false;
            JumpApex = false;
            LedgeClinging = false;
            Mantling = true;
            LockInput = true;

            var animation = PlayAnimation("Mantle");

            _MantleTarget = mantleTarget;
            _MantleStartPosition = CameraFocus;
            _MantleOffset = targetPosition;

            _LockCamera.Position = _MantleStartPosition;
            _LockCamera.Weight = 1;

            Game.CameraStack.Add(_LockCamera);

            Velocity = Vector2.Zero;
            Inertia.Reset();
            // Moving Position first and then updating the animator lets UpdateBoundingBox measure
            // the Mantle pose at the new spot.
            Position = mantleTarget.Anchor + targetPosition;
            Animator.Update();
            UpdateBoundingBox();

            var ird = mantleTarget as IRideable;
            if ((ird != null) && !_Riding.ContainsKey(ird)) {
                BeginRiding(ird);
                _RidingOffset = _Offset - ird.Anchor;
            }

            EventBus.Broadcast(this, "BeginMantle", mantleTarget);

            // It's possible that the mantle animation failed to run
            if (animation == null)
                EndMantle();
        }

        /// <summary>
        /// Each update, moves toward the target's current Anchor plus the stored offset, so a
        /// moving platform carries the mantle along.
        /// </summary>
        protected void UpdateMantle () {
            if (_MantleTarget == null)
                return;

            var mantleVelocity = _MantleTarget.Anchor + _MantleOffset - Position;

            ApplyMotion(mantleVelocity, true);
        }

        /// <summary>
        /// Unlocks input and replaces the locked camera with two look-at controllers, at the new
        /// focus and at the old one, sharing MantleCameraPanDuration.
        /// </summary>
        protected void EndMantle () {
            Mantling = false;
            LockInput = false;
            if (StandingOn != null)
                _RidingOffset = _Offset - StandingOn.Anchor;

            Game.CameraStack.Remove(_LockCamera);
            Game.CameraStack.Add(new LookAtCameraController(CameraFocus, 0, (float)MantleCameraPanDuration, 0));
            Game.CameraStack.Add(new LookAtCameraController(_MantleStartPosition, 0, 0, (float)MantleCameraPanDuration));

            EventBus.Broadcast(this, "EndMantle", _MantleTarget);
        }

        /// <summary>
        /// When in a fluid, sprays where the body overlaps the water before doing the common jump
        /// preparation.
        /// </summary>
        internal void PrepareActiveJump () {
            if (_Fluid != null) {
                var maybeIntersect = Bounds.FromIntersection(Bounds, _Fluid.GetWaterBounds());
                if (maybeIntersect.HasValue) {
                    _Fluid.SpawnContactSpray(maybeIntersect.Value, 1.6f);
                }
            }
            PrepareJump();
        }

        /// <summary>
        /// Every jump or fall start first releases the hook and clears current actions.
        /// </summary>
        internal virtual void PrepareJump () {
            DetachHook();
            Cancel();
        }

        /// <summary>
        /// Runs on the WallJumpLaunch trigger. It applies the stored velocity and sets
        /// _WallJumpReversal, so holding toward the wall right after launch is mirrored in
        /// UpdateInput.
        /// </summary>
        protected void WallJump_Launch () {
            if (WallJumpWindup) {
                WallJumpWindup = false;
                Velocity = _WallJumpVelocity;
                _WallJumpReversal = _WallJumpDirection;
                WallJumping = true;
                Jumping = true;
            }
        }

        /// <summary>
        /// Only vertical velocity is replaced, so horizontal speed carries into the jump.
        /// </summary>
        protected void Jump_Launch () {
            if (JumpWindup) {
                JumpWindup = false;
                _Velocity.Y = _JumpVelocity.Y;
                Jumping = true;
            }
        }

        /// <summary>
        /// Runs on the JumpRecoveryStart trigger when a landing was predicted. Holding Down lands
        /// straight into a crouch; otherwise the landing recovery starts and slows the character in
        /// UpdateInput.
        /// </summary>
        protected void Jump_RecoveryStart () {
            if (JumpGoingToLand) {
                if (Controller.GetControlState("Down")) {
                    PlayAnimation("Stand to Crouch");
                    Crouching = true;
                } else {
                    JumpRecovering = true;
                }
            }
        }

        protected void Jump_RecoveryFinish () {
            if (JumpRecovering) {
                JumpRecovering = false;
            }
        }

        /// <summary>
        /// Either prepares a wall jump (airborne, grappling or clinging) or a normal jump from the
        /// ground. Both only begin a wind-up, and the launch comes from an animation trigger.
        /// </summary>
        protected bool MaybeJump () {
            if (Mantling)
                return false;

            if (Flinching) {
                WallJumpWindup = false;
                return false;
            }

            int inputDirection;
            if (LedgeClinging) {
                inputDirection = _ClingDirection;
            } else {
                inputDirection = GetInputDirection();
            }

            if (inputDirection == 0)
                inputDirection = Facing;

            // Searches for a wall on the input side, then on the opposite side (flipping the
            // direction), then on the side the character is moving toward. A cling always counts
            // as being next to a wall.
            bool wallClose = LedgeClinging;

            if (!wallClose) {
                if (UpAgainstWall(inputDirection))
                    wallClose = true;
                else if (UpAgainstWall(-inputDirection)) {
                    inputDirection = -inputDirection;
                    wallClose = true;
                }
            }

            if (!wallClose) {
                inputDirection = Math.Sign(Velocity.X);
                wallClose = UpAgainstWall(inputDirection);
            }

            // The material's jump factor scales both jump speeds and the wall-jump cap.
            var jumpFactor = ActiveMaterial.MaximumJumpVelocity;

            _WallJumpReversal = 0;
            // Wall jumps are refused while still rising faster than WallJumpVelocityThreshold
            // (-5.5) unless clinging. They also need a wall unless the cling target is clingable,
            // and only one wind-up may be pending.
            if (Jumping || Grappling || LedgeClinging) {
                if (Velocity.Y < (float)WallJumpVelocityThreshold && !LedgeClinging)
                    return false;
                if (!(_ClingTarget is IClingable) || !((IClingable)_ClingTarget).Clingable) {
                    if (!wallClose)
                        return false;
                }

                if (WallJumpWindup)
                    return false;

                FallDistance = 0;

                if (LedgeClinging)
                    EndLedgeCling();

                PrepareActiveJump();

                // Example with factor 1: falling at 2 gives 2 − 12.1 = −10.1, which is beyond the
                // cap and becomes −10. Falling at 5 gives −7.1, which is kept.
                var yVelocity = Velocity.Y + ((float)WallJumpVelocityDelta * jumpFactor);
                var yThreshold = (float)JumpVelocityMax * jumpFactor;
                if (yVelocity < yThreshold)
                    yVelocity = yThreshold;

                // The horizontal shove of 12.1 pushes away from the wall side.
                _WallJumpVelocity = new Vector2(((float)WallJumpShove * -inputDirection), yVelocity);
                _WallJumpDirection = inputDirection;
                WallJumpWindup = true;

                PlayAnimation("Wall Jump");
                EventBus.Broadcast(this, "WallJump", TriggerContext);

                Game.SpawnSmokePuff(Position, (int)Math.Floor(Obstruction.X * 0.5f), 1.0f);
            } else {
                if (JumpWindup)
                    return false;

                PrepareActiveJump();

                PlayAnimation("Stand to Jump");
                EventBus.Broadcast(this, "Jump", TriggerContext);

                JumpWindup = true;
                // Vertical speed is InitialJumpVelocity (−8.2) times the material's jump factor.
                _JumpVelocity = new Vector2(Velocity.X, ((float)InitialJumpVelocity) * jumpFactor);
            }
            _PendingJump = false;
            return true;
        }

        public override void Initialize () {
            base.Initialize();

            LedgeClinging = false;
            Jumping = false;

            PlayAnimation("Stand");

            AllowSleep = false;
        }

        /// <summary>
        /// Damage is rolled from the slide, punch or slash range, reduced while a combo is running,
        /// and applied through this character's AttackChain with a chain duration that shortens as
        /// the combo grows.
        /// </summary>
        protected override void OnAttackHitEntity (RuntimeEntity entity, Bounds impactArea) {
            base.OnAttackHitEntity(entity, impactArea);

            float damage = 0;
            float chainDuration = 0;
            string context;

            if (Sliding) {
                context = "Slide";
                damage = Game.RNG.NextFloat((float)SlideAttackDamageMin, (float)SlideAttackDamageMax);
            } else {
                context = ActiveAttack.ToString();

                switch (ActiveAttack) {
                    case Attack.Punch:
                    case Attack.CrouchPunch:
                    case Attack.JumpPunch:
                    case Attack.PunchCombo:
                        damage = Game.RNG.NextFloat((float)PunchAttackDamageMin, (float)PunchAttackDamageMax);
                        break;
                    case Attack.Slash:
                    case Attack.CrouchSlash:
                    case Attack.JumpSlash:
                    case Attack.SlashCombo:
                        damage = Game.RNG.NextFloat((float)SlashAttackDamageMin, (float)SlashAttackDamageMax);
                        break;
                }
            }

            // The combo factor is capped at 1. Example: ComboCounter 3 gives min(1, 0.35 + 2×0.12)
            // = 0.59 of the rolled damage; ComboCounter 7 gives 1.07, which is capped to full
            // damage.
            if (ComboCounter > 1)
                damage *= Math.Min(1.0f, (float)ComboAttackDamageMultiplier + ((ComboCounter - 1) * (float)ComboAttackDamageBonus));

            // Example: ComboCounter 3 gives 0.5 − 0.2 = 0.3 s; ComboCounter 5 gives 0.1 s, which
            // is raised to the 0.2 s minimum.
            chainDuration = (float)BasicAttackChainDuration - ((ComboCounter - 1) * (float)ComboAttackChainPenalty);
            chainDuration = Math.Max(chainDuration, (float)AttackChainMinDuration);

            LastCombatTime = LocalTime.Ticks;

            // A failed Injure is reported as blocked, and no hit effect is spawned.
            if (AttackChain.Injure(entity, damage, chainDuration)) {
                EventBus.Broadcast(this, "AttackHitEntity", new AttackImpactInfo {
                    Anchor = impactArea.Center,
                    TriggerContext = context
                });
                Game.SpawnHitEffect(impactArea.Center, 3);
            } else {
                EventBus.Broadcast(this, "AttackBlockedByEntity", new AttackImpactInfo {
                    Anchor = impactArea.Center,
                    TriggerContext = context
                });
            }
        }

        protected Vector2 DefaultObstruction {
            get {
                return new Vector2((float)ObstructionWidth, (float)ObstructionHeight);
            }
        }

        /// <summary>
        /// Height is the distance between the Origin and Top of Head markers of the current frame,
        /// so crouching and other poses shrink the box. Without both markers it falls back to
        /// 46×142.
        /// </summary>
        private void UpdateBoundingBox () {
            var newObstruction = DefaultObstruction;
            var eyeRef = ResolveMarker("Top of Head");
            var originRef = ResolveMarker("Origin");
            if ((originRef != null) && (eyeRef != null)) {
                newObstruction.Y = originRef.Value.Y - eyeRef.Value.Y;
            }

            Obstruction = newObstruction;
            SetBoundingBox(newObstruction.X, newObstruction.Y, true);
        }

        /// <summary>
        /// Input, motion, interaction, health and attacks stop while paused. The chain, the base
        /// update, combat music, audio and the bounding box always run.
        /// </summary>
        public override void Update () {
            using (Game.Tokens.UpdatePlayer.Start()) {
                UpdateInput();
                if (!Game.Paused) {
                    UpdateMotion();
                    UpdateInteraction();
                    UpdateHealth();
                    UpdateAttack();
                }
                AttackChain.Update();
                base.Update();
                UpdateCombat();
                UpdateAudio();
                UpdateBoundingBox();
            }
        }

        protected void UpdateAudio () {
            if (Jumping) {
                AirborneSound.Play();
            } else {
                AirborneSound.Stop();
            }
        }

        public override void Dispose () {
            base.Dispose();

            AirborneSound.Dispose();
        }

        /// <summary>
        /// True for CombatTimeout (15 s) after the last hit dealt or damage received.
        /// </summary>
        public bool CombatStatus {
            get {
                return (LocalTime.Ticks - LastCombatTime) <= (TimeSpan.FromSeconds((float)CombatTimeout).Ticks);
            }
        }

        /// <summary>
        /// Ramps the music intensity only when combat status changes: to 1 over 0.75 s on entering
        /// combat, and to 0 over 1.75 s on leaving it.
        /// </summary>
        internal void UpdateCombat () {
            var combat = CombatStatus;
            if (_LastCombatStatus != combat)
                Game.Audio.GlobalVariables.BeginRamp("MusicIntensity", combat ? 1.0f : 0.0f, (float)(combat ? CombatRampUpDuration : CombatRampDownDuration));
            _LastCombatStatus = combat;
        }

        /// <summary>
        /// Called after placement to size the box, settle motion and finish the frame's collision
        /// pass before the first regular update.
        /// </summary>
        internal void Spawned () {
            UpdateBoundingBox();
            UpdateMotion();
            PostUpdate(Obstruction.X);
        }

        /// <summary>
        /// Attacks never hit the companion or dead entities. Everything else defers to the base
        /// rule.
        /// </summary>
        public override bool ShouldAttackHit (RuntimeEntity e) {
            if (e is Kimiya)
                return false;

            if (e.Dead)
                return false;

            return base.ShouldAttackHit(e);
        }

        /// <summary>
        /// Sets the hit shape for the current action: a hips-to-feet ray while sliding, the left
        /// arm for plain punches, and the right arm for slashes and both combo variants. Idle
        /// clears the shape.
        /// </summary>
        protected void UpdateAttack () {
            if (Sliding) {
                Facing = _SlideDirection;
                SetAttackRay("Hips", "Feet", 16f);
            } else {
                switch (ActiveAttack) {
                    case Attack.Punch:
                    case Attack.CrouchPunch:
                    case Attack.JumpPunch:
                        SetAttackRay("Left Elbow", "Left Hand", 6.0f);
                        break;
                    case Attack.Slash:
                    case Attack.CrouchSlash:
                    case Attack.JumpSlash:
                    case Attack.PunchCombo:
                    case Attack.SlashCombo:
                        SetAttackRay("Right Elbow", "Right Hand", 6.0f);
                        break;
                    default:
                        ClearAttackShape();
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the analog stick, removes any downward component, and casts from GrappleFrom out
        /// to the hook's maximum distance. AimLocked reports whether the cast hit a surface before
        /// full length.
        /// </summary>
        protected virtual void UpdateAim () {
            AimLocked = false;
            AimDirection = new Vector2(Game.InputControls.Right.Value - Game.InputControls.Left.Value,
              Game.InputControls.Down.Value - Game.InputControls.Up.Value);
            if (AimDirection.Y > 0)
                AimDirection.Y = 0;
            // A zero vector normalises to NaN components in XNA. Length() > 0 then fails and
            // AimPosition becomes NaN, which LaunchHook rejects.
            AimDirection.Normalize();

            if (AimDirection.Length() > 0) {
                var origin = GrappleFrom;
                AimPosition = origin + AimDirection * (float)GrapplingHook.MaximumDistance;
                Vector2 surfaceNormal;
                AimLocked = Game.ResolveMotion(origin, AimPosition, ref AimPosition, this, out surfaceNormal);
            } else
                AimPosition = new Vector2(float.NaN, float.NaN);
        }

        /// <summary>
        /// True during any attack that is not a backdash, and while aiming or interacting.
        /// UpdateInput then ignores movement input and only brakes.
        /// </summary>
        protected virtual bool ShouldDecelerate () {
            return !((ActiveAttack == Attack.None) || Backdashing) || Aiming || Interacting || InteractWindDown;
        }

        /// <summary>
        /// Called from UpdateInput with _ClingTarget as the out argument, so the field is filled by
        /// CanLedgeCling before this method reads it. It stops the character, faces the wall and
        /// aligns the body to the ledge.
        /// </summary>
        protected bool BeginLedgeCling (out ICollidable clingTarget) {
            if (!CanLedgeCling(out clingTarget)) {
                LedgeClinging = false;
                return false;
            }

            Velocity = Vector2.Zero;
            LedgeClinging = true;
            Facing = _ClingDirection = GetInputDirection();
            FallDistance = 0f;

            var ird = clingTarget as IRideable;
            if ((ird != null) && !_Riding.ContainsKey(ird)) {
                BeginRiding(ird);
                _RidingOffset = Position - _ClingTarget.Anchor;
            }

            if (clingTarget != null) {
                var targetBounds = ((IHasBounds)clingTarget).Bounds;

                // The body is placed half a width outside the ledge's near edge, with the feet
                // LedgeClingAlignment (70) below its top. Example: facing right at a ledge whose
                // left edge is x=500 gives x=477.
                var xOffset = _ClingDirection > 0 ? (targetBounds.TopLeft.X - (Obstruction.X * 0.5f)) : (targetBounds.BottomRight.X + (Obstruction.X * 0.5f));
                var yOffset = targetBounds.TopLeft.Y + (float)LedgeClingAlignment;

                var targetPosition = new Vector2(xOffset, yOffset);
                // Snaps only when the aligned spot is free, panning the camera from the old focus
                // to the new. Otherwise it clings at the current position.
                if (FindObstructionAt(targetPosition, true) == null) {
                    var curPosition = Position;

                    _ClingPosition = targetPosition - clingTarget.Anchor;

                    // Pan the camera to reframe the now-cling position
                    Game.CameraStack.Add(new LookAtCameraController(new Vector2(curPosition.X, curPosition.Y - (float)CameraHeight), 0, (float)LedgeClingCameraPanDuration, 0));
                    Game.CameraStack.Add(new LookAtCameraController(new Vector2(targetPosition.X, targetPosition.Y - (float)CameraHeight), 0, 0, (float)LedgeClingCameraPanDuration));
                } else
                    _ClingPosition = Position - clingTarget.Anchor;

                // While riding the ledge, the riding offset follows the cling offset, so both
                // systems agree on where the character sits.
                if (IsRiding(ird))
                    _RidingOffset = _ClingPosition;
            }

            PlayAnimation("Ledge Cling");
            EventBus.Broadcast(this, "BeginLedgeCling", clingTarget);
            return true;
        }

        /// <summary>
        /// Steers toward the target's current Anchor plus the cling offset every update.
        /// </summary>
        protected void UpdateLedgeCling () {
            if (_ClingTarget == null)
                return;

            var clingVelocity = _ClingTarget.Anchor + _ClingPosition - Position;

            ApplyMotion(clingVelocity, true);
        }

        /// <summary>
        /// Stops riding, zeroes velocity and switches to the Jump animation, so the character drops
        /// from the ledge.
        /// </summary>
        protected void EndLedgeCling () {
            ICollidable clingTarget = _ClingTarget;

            LedgeClinging = false;
            if (_ClingTarget is IRideable)
                StopRiding(_ClingTarget as IRideable);
            _ClingDirection = 0;
            _ClingTarget = null;
            Velocity = Vector2.Zero;
            PlayAnimation("Jump");
            EventBus.Broadcast(this, "EndLedgeCling", clingTarget);
        }

        /// <summary>
        /// Turns controller state into a velocity change for this update. It builds acceleration
        /// and braking vectors, limits them against run, swing, fall and jump caps, applies
        /// traction, then updates Velocity, Facing, Motion and Slowing.
        /// </summary>
        protected void UpdateInput () {
            if (LockInput)
                return;

            if (Game.Paused)
                return;

            // A hook that has finished retracting is removed from the game here.
            if ((Hook != null) && Hook.Retracting && Hook.Stopped) {
                Game.Components.Remove(Hook);
                Hook = null;
            }

            // Dead characters only have their motion cleared.
            if (this.Dead) {
                Velocity = Vector2.Zero;
                Acceleration = 0;
                Motion = 0;
                Slowing = false;
                return;
            }

            // All speed limits come from the material currently under or around the character, and
            // falling is capped at FallSpeed times the material's fall limit.
            var material = ActiveMaterial;
            float maxVelocity = material.MaximumHorizontalVelocity,
              traction = material.Traction,
              friction = material.FluidFriction,
              kineticFriction = material.KineticFriction,
              maxFallVelocity = (float)FallSpeed * material.MaximumFallVelocity,
              acceleration = (float)Labyrinth.Game.FallAcceleration / 3600,
              jumpThreshold = (float)JumpVelocityMax * material.MaximumJumpVelocity;

            int newFacing = 0;
            float basicSpeedMultiplier, deceleration;

            var accel = new Vector2(0, 0);
            var decel = new Vector2(0, 0);
            Acceleration = 0;

            // While grappling, UpdateGrappleInput supplies swing forces and may narrow maxVelocity
            // to the reel input.
            if (Grappling) {
                basicSpeedMultiplier = (float)SwingAcceleration;
                deceleration = (float)SwingDeceleration;
                UpdateGrappleInput(ref accel, ref decel, ref maxVelocity);
            } else {
                // Acceleration grows with current speed. Example on the ground at half run speed:
                // 0.5×0.6 + 0.4 = 0.7, before the fluid friction factor.
                var speedMultiplier = (MathHelper.Clamp(Math.Abs(Velocity.X) / (float)RunSpeed, 0f, 1f) * (Jumping ? (float)AirborneMovingAcceleration : (float)MovingAcceleration))
                  + (Jumping ? (float)AirborneAcceleration : (float)StandingAcceleration);

                speedMultiplier *= friction;

                basicSpeedMultiplier = speedMultiplier;

                // Passive braking is proportional to speed, through the material's kinetic
                // friction.
                deceleration = kineticFriction * Math.Abs(Velocity.X);

                // An existing cling drops when the ledge is gone or Down is held. Otherwise a new
                // cling is attempted every update.
                if (LedgeClinging) {
                    ICollidable ledge;
                    if (!UpAgainstLedge(_ClingDirection, out ledge))
                        EndLedgeCling();
                    else if (Controller.GetControlState("Down"))
                        EndLedgeCling();
                } else {
                    BeginLedgeCling(out _ClingTarget);
                }

                int direction = GetInputDirection();
                bool reverseAirMotion = false;

                // Right after a wall jump, input toward the wall it left is mirrored. Any other
                // input, or no input, clears the reversal.
                if (Jumping && (direction != 0)) {
                    if (_WallJumpReversal == direction) {
                        direction = -direction;
                        reverseAirMotion = true;
                    } else
                        _WallJumpReversal = 0;
                } else
                    _WallJumpReversal = 0;

                // Picks the control that is physically held: when the direction was mirrored, the
                // opposite control's value is read.
                Boolean inputReverseDirection = direction > 0;
                if (!reverseAirMotion)
                    inputReverseDirection = direction < 0;

                // Analog magnitude includes the vertical axis, so a diagonal counts in full.
                // Example: half right (0.5, 0) gives 0.5×1.15 = 0.575; full right clamps to 1.
                float amount = Controller.GetControlValue(inputReverseDirection ? "Left" : "Right");
                float yAmount = Controller.GetControlValue("Down") - Controller.GetControlValue("Up");
                var directionVector = new Vector2(amount, yAmount);
                amount = directionVector.Length() * Math.Sign(amount);
                amount = MathHelper.Clamp(amount * (float)InputXMultiplier, 0f, 1f);

                bool motion = false;
                // Branches in priority order. Crouching, teleporting or a decelerating state
                // brakes; landing recovery brakes gently; clinging allows no speed; backdash,
                // slide and flinch zero their own X so only the Inertia force moves them;
                // otherwise stick input accelerates.
                if (((!Jumping && (Crouching || Teleporting)) || ShouldDecelerate())) {
                    newFacing = direction;
                    motion = false;

                    if (Crouching)
                        deceleration = (float)CrouchDecelerationFactor * Math.Abs(Velocity.X);
                } else if (JumpRecovering) {
                    motion = false;
                    deceleration = (float)JumpRecoveryDecelerationFactor * Math.Abs(Velocity.X);
                } else if (LedgeClinging) {
                    motion = false;
                    // Multiplying by zero sets the velocity cap to zero while clinging.
                    maxVelocity = 0 * maxVelocity;
                } else if (Backdashing) {
                    motion = true;
                    // Backdash, slide after launch and flinch zero the character's own X velocity,
                    // so only the Inertia force moves them horizontally.
                    _Velocity.X = 0;
                } else if (Sliding) {
                    motion = true;
                    if (!SlideWindup)
                        _Velocity.X = 0;
                } else if (Flinching) {
                    motion = true;
                    _Velocity.X = 0;
                } else if (direction == -1) {
                    // In the air, input against the current drift still pushes but leaves motion
                    // false, so passive braking also applies.
                    this.Acceleration = -1;

                    if (!Jumping || (Acceleration == Math.Sign(Velocity.X)))
                        motion = true;
                    maxVelocity *= amount;
                    accel.X -= speedMultiplier;
                } else if (direction == 1) {
                    this.Acceleration = 1;

                    if (!Jumping || (Acceleration == Math.Sign(Velocity.X)))
                        motion = true;
                    maxVelocity *= amount;
                    accel.X += speedMultiplier;
                }

                // Without active motion, braking opposes the current direction. While moving fast
                // in the air, material drag applies and pushing further along the drift adds
                // nothing.
                if (!motion)
                    decel.X += (deceleration * -Math.Sign(Velocity.X));
                else {
                    if (Jumping && (Math.Abs(Velocity.X) >= (float)DragThreshold)) {
                        decel.X += (material.Drag * -Math.Sign(Velocity.X));
                        if (Math.Sign(accel.X) == Math.Sign(Velocity.X))
                            accel.X = 0;
                    }
                }

                // Gravity is added only while Jumping.
                if (Jumping) {
                    accel.Y += acceleration;
                }
            }

            // Crouch follows the Down button only outside attacks, slides and backdashes. Standing
            // up also needs room for the full-height box.
            if ((ActiveAttack == Attack.None) && !Sliding && !Backdashing) {
                if (Controller.GetControlState("Down") && CanCrouch())
                    Crouching = true;
                else if (Crouching && CanUnCrouch())
                    Crouching = false;
            }

            // Gravity stops past the fall cap, and upward acceleration stops past the jump cap.
            if (Velocity.Y > maxFallVelocity) {
                if (accel.Y > 0) {
                    accel.Y = 0;
                }
            } else if (Velocity.Y < jumpThreshold) {
                if (accel.Y < 0) {
                    accel.Y = 0;
                }
            }

            var velocityChange = accel + decel;
            var desiredVelocity = Velocity + velocityChange;

            // The horizontal cap is RunSpeed (or SwingSpeed while grappling) times maxVelocity.
            // Example: material limit 1 and stick amount 0.5 give 8.5×0.5 = 4.25.
            float velocityCap = (float)(Grappling ? SwingSpeed : RunSpeed) * maxVelocity;

            // When the step would flip the direction, braking is limited to |accel.X +
            // Velocity.X|, so braking alone does not carry the velocity past zero.
            if (Math.Sign(desiredVelocity.X) == -Math.Sign(Velocity.X)) {
                decel.X = Math.Min(Math.Abs(decel.X), Math.Abs(accel.X + Velocity.X)) * Math.Sign(decel.X);
            } else if (Math.Sign(desiredVelocity.X) == Math.Sign(Velocity.X)) {
                // Crossing the cap from below trims acceleration to land exactly on it. Example:
                // cap 8.5, speed 8.0 and accel 0.7 give a trimmed accel of 0.5.
                if ((Math.Abs(desiredVelocity.X) > velocityCap) && (Math.Abs(Velocity.X) <= velocityCap)) {
                    accel.X = Math.Min(Math.Abs(accel.X), velocityCap - Math.Abs(Velocity.X)) * Math.Sign(accel.X);
                }
            }

            velocityChange = accel + decel;
            desiredVelocity = Velocity + velocityChange;
            // Already above the cap, for example after a dash: acceleration is dropped and speed
            // is pulled down by at most one deceleration step.
            if (Math.Abs(desiredVelocity.X) > velocityCap) {
                accel.X = 0;
                decel.X -= Math.Min(deceleration, Math.Abs(desiredVelocity.X) - velocityCap) * Math.Sign(desiredVelocity.X);
            }

            if (desiredVelocity.Y > maxFallVelocity) {
                decel.Y -= Math.Max(deceleration, desiredVelocity.Y - maxFallVelocity);
            } else if (desiredVelocity.Y < jumpThreshold) {
                decel.Y -= Math.Max(deceleration, desiredVelocity.Y - jumpThreshold);
            } else {
                decel.Y = Math.Sign(decel.Y) * Math.Min(Math.Abs(decel.Y), acceleration);
            }

            // Horizontal braking never exceeds the deceleration computed for this update.
            decel.X = Math.Sign(decel.X) * Math.Min(Math.Abs(decel.X), deceleration);

            velocityChange = accel + decel;
            // The total vertical change per update is limited to one gravity step.
            if (Math.Abs(velocityChange.Y) > acceleration) {
                decel.Y -= (Math.Abs(velocityChange.Y) - acceleration) * Math.Sign(velocityChange.Y);
            }

            // Pushing against current motion, or from rest where the velocity sign is 0, is scaled
            // by the material's traction.
            if (Math.Sign(accel.X) != Math.Sign(Velocity.X))
                accel.X *= traction;

            velocityChange = accel + decel;
            Motion = Math.Sign(velocityChange.X);
            Velocity += velocityChange;

            // Without a facing chosen by input, facing follows horizontal velocity of at least
            // 0.25. During an interaction it is frozen.
            if ((newFacing == 0) && (Math.Abs(Velocity.X) >= 0.25f))
                newFacing = Math.Sign(Velocity.X);

            if (Interacting || InteractWindDown)
                newFacing = Facing;

            if (newFacing != 0)
                Facing = newFacing;

            // Slowing is true when this update's change opposes the resulting velocity.
            var motionX = Math.Sign(velocityChange.X);
            Slowing = (motionX == -Math.Sign(Velocity.X)) && (motionX != 0);
        }

        /// <summary>
        /// Picks the facing to draw during special actions; Draw swaps it in only around base.Draw.
        /// Slides face the slide direction, backdashes and flinches face back against their motion,
        /// and wall jumps face the wall side.
        /// </summary>
        protected int GetFacing (int facing) {
            if (Sliding)
                facing = _SlideDirection;
            else if (Backdashing)
                facing = -_BackdashDirection;
            else if (WallJumping)
                facing = _WallJumpDirection;
            else if (Flinching)
                facing = -_FlinchDirection;

            return facing;
        }

        protected void UpdateHealth () {
            if (Dead)
                return;

            HealthPool.Update();
        }

        /// <summary>
        /// Returns true only on the update that finishes the teleport, which makes UpdateMotion
        /// skip the rest of that update. It spawns sparkles in proportion to progress and ends the
        /// recovery phase once it has faded out.
        /// </summary>
        protected bool UpdateTeleport () {
            var bounds = Bounds;

            var now = (float)LocalTime.Seconds;
            // Teleporting runs progress from 0 to 1 over the animation length. Recovery measures
            // time since the end over TeleportRecoveryTime, and is inverted below so sparkles thin
            // out.
            float fade = Teleporting ? (now - _TeleportStartTime) / (_TeleportEndTime - _TeleportStartTime) : (now - _TeleportEndTime) / (float)TeleportRecoveryTime;

            if (TeleportRecovering) {
                if (fade > 1) {
                    TeleportRecovering = false;
                    return false;
                } else {
                    fade = 1 - MathHelper.Clamp(fade, 0, 1);
                }
            }

            // Sparkle count is ceil(fade×10) clamped to 1..5. Example: fade 0.25 gives ceil(2.5) =
            // 3; any fade of 0.5 or more gives 5.
            var n = (int)MathHelper.Clamp((float)Math.Ceiling((double)fade * 10), 1, 5);

            var p = Math.PI * 2.0;
            var bdSize = (bounds.BottomRight - bounds.TopLeft);
            var center = bounds.Center;
            // Sparkles centre on the Center marker when the frame has one, converted to world
            // space by subtracting the draw origin, and otherwise on the bounds centre.
            var localCenter = ResolveMarker("Center");
            if (localCenter != null)
                center = Position + localCenter.Value - GetDrawOrigin(Animator.Frame);

            for (int i = 0; i < n; i++) {
                var angle = Game.RNG.NextFloat(0, (float)p);
                var radius = Game.RNG.NextFloat(0.01f, 0.725f);
                var xComponent = (float)Math.Cos(angle);
                var yComponent = (float)Math.Sin(angle);
                Game.SpawnSparkle(new Vector2(center.X + (xComponent * radius * bdSize.X), center.Y + (yComponent * radius * bdSize.Y)),
                    new Vector2(xComponent * -(radius * 0.7f), yComponent * -(radius * 0.7f)));
            }

            // Relocation happens once, when the animation time has passed and recovery has not
            // started.
            if ((now < _TeleportEndTime) || TeleportRecovering)
                return false;

            // Clears riding, movement, cling, mantle, dash and flinch state so the character
            // arrives neutral.
            foreach (var entity in _Riding.Keys.ToArray())
                StopRiding(entity);
            _StandingOn = null;

            Jumping = false;
            JumpRecovering = false;
            JumpGoingToLand = false;
            Mantling = false;
            LedgeClinging = false;
            LockInput = false;
            Teleporting = false;
            TeleportRecovering = true;
            WallJumping = false;
            _BackdashID = 0;
            Flinch.Cancel();

            _PendingJump = false;
            WallJumpWindup = false;
            _WallJumpReversal = 0;

            // Arrives at the companion's position, or at its current reunion node when that spot
            // is blocked and a node exists.
            var destination = RuntimeLevel.Players.Kimiya.Position;
            if ((FindObstructionAt(destination, false) != null) && (RuntimeLevel.Players.Kimiya.CurrentReunionNode != null))
                destination = RuntimeLevel.Players.Kimiya.CurrentReunionNode.Anchor;

            Position = destination;
            Velocity = Vector2.Zero;
            // Health is raised to at least half of HealthMax (50), the character is revived and
            // gets DeathInvulnerability (4 s) of invulnerability.
            if (HealthPool.Health < (float)HealthMax * 0.5f)
                HealthPool.Health = (float)HealthMax * 0.5f;
            Dead = false;
            InvulnerableUntil = LocalTime.Ticks + TimeSpan.FromSeconds((float)DeathInvulnerability).Ticks;

            PlayAnimation("Crouch to Stand");
            Inertia.Reset();
            Game.Camera.Reset();

            EventBus.Broadcast(this, "EndTeleport", Position);
            return true;
        }

        /// <summary>
        /// Resolves movement for one update. It combines own velocity and Inertia forces, runs
        /// teleport, grapple, cling and mantle steering, applies collision, tracks jump phases and
        /// fall distance, starts falls, allows late wall jumps, and counts down blocked slides.
        /// </summary>
        protected void UpdateMotion () {
            if (!LockInput) {
                if (Jumping) {
                    AutoUpdateBounds();
                } else {
                    PreUpdate();
                }
            }

            // A finishing teleport skips the rest of this update because the character was just
            // moved.
            if (Teleporting || TeleportRecovering) {
                if (UpdateTeleport())
                    return;
            }

            ObstructedX = ObstructedY = false;
            {
                var mat = ActiveMaterial;
                float maxVelocity = mat.MaximumHorizontalVelocity,
                  friction = mat.FluidFriction;
                
                // Inertia forces are scaled by the material's horizontal limit and added to
                // Velocity. Each axis is then clamped to the game's maximum object speed.
                var actualVelocity = Velocity + Inertia.Velocity * maxVelocity;
                if (Math.Abs(actualVelocity.X) > (float)Labyrinth.Game.MaximumObjectVelocity) {
                    actualVelocity.X = Math.Sign(actualVelocity.X) * (float)Labyrinth.Game.MaximumObjectVelocity;
                }
                if (Math.Abs(actualVelocity.Y) > (float)Labyrinth.Game.MaximumObjectVelocity) {
                    actualVelocity.Y = Math.Sign(actualVelocity.Y) * (float)Labyrinth.Game.MaximumObjectVelocity;
                }

                // Clinging, mantling, wall-jump wind-up and death hold the body still; the cling
                // and mantle steering below supplies any movement.
                if (LedgeClinging || Mantling || WallJumpWindup || Dead) {
                    actualVelocity = Vector2.Zero;
                    _Velocity.Y = 0;
                } else if (!Jumping) {
                    // On the ground, vertical speed is a constant downward push (fall speed, or a
                    // gentler one during slides and backdashes).
                    if (Sliding)
                        actualVelocity.Y = (float)SlideFallSpeed;
                    else if (Backdashing)
                        actualVelocity.Y = (float)BackdashFallSpeed;
                    else
                        actualVelocity.Y = (float)FallSpeed;
                }

                // While grappling, the hook computes the swing velocity and reports blockage on
                // each axis.
                if (Grappling)
                    UpdateGrappleMotion(ref actualVelocity, ref ObstructedX, ref ObstructedY);

                if (LedgeClinging)
                    UpdateLedgeCling();
                else if (Mantling)
                    UpdateMantle();

                // Landing prediction uses only the upward part of vertical speed.
                var offsetVelocity = new Vector2(actualVelocity.X, Math.Min(actualVelocity.Y, 0));

                float? standingY = null;
                if (Jumping)
                    standingY = ComputeStandingY(offsetVelocity, (float)JumpLandingPredictionDistance);

                // During the descent, JumpGoingToLand is true when predicted ground lies no more
                // than JumpLandingPredictionThreshold (40) below the feet.
                if (Jumping && JumpApex && !JumpRecovering) {
                    if (standingY.HasValue && (standingY.Value >= Position.Y)) {
                        if ((standingY.Value - Position.Y) <= (float)JumpLandingPredictionThreshold)
                            JumpGoingToLand = true;
                        else
                            JumpGoingToLand = false;
                    } else
                        JumpGoingToLand = false;
                }

                // Under a chain lock, motion is scaled by the slowed time scale.
                if (ChainLock != null)
                    actualVelocity *= LocalTime.TimeScale;

                // The standing flag for collision is true only when neither jumping nor grappling.
                var actualMotion = this.ApplyMotion(actualVelocity, (!Jumping && !Grappling), ref ObstructedX, ref ObstructedY);

                // Acceleration is cleared when the actual motion does not go the way input pushed.
                if (Math.Sign(actualMotion.X) != Acceleration)
                    Acceleration = 0;

                // A slide that was moving but made almost no progress is blocked. The countdown is
                // armed with SlideCancelDelay (2) unless already running.
                if (Sliding) {
                    var slideObstructed = Math.Abs(actualMotion.X) < 0.05f;
                    var slideRan = Math.Abs(actualVelocity.X) > 0.05f;

                    if (slideObstructed) {
                        if (slideRan && Sliding && (_ShouldCancelSlide <= 0))
                            _ShouldCancelSlide = (int)SlideCancelDelay;
                    }
                }

                AutoUpdateBounds();

                // Before the apex, reaching a non-negative vertical speed marks the apex and
                // hitting a ceiling bounces off it. After the apex, blocked downward motion that
                // fell short of the requested motion counts as landing.
                if (Jumping) {
                    if (JumpApex) {
                        if ((actualVelocity.Y < 0f) && ObstructedY) {
                            HitHead();
                        } else if ((actualVelocity.Y >= 0f) && ObstructedY && (actualMotion.Y < actualVelocity.Y)) {
                            Landing();
                        }
                    } else {
                        if (actualVelocity.Y >= 0f)
                            JumpApex = true;
                        else if ((actualVelocity.Y < 0f) && ObstructedY) {
                            HitHead();
                        }
                    }
                }

                // Only net downward movement while Jumping counts toward fall damage; rising first
                // cancels part of it.
                if (Jumping) {
                    FallDistance += actualMotion.Y;
                    if (FallDistance < 0)
                        FallDistance = 0;
                } else
                    FallDistance = 0;

                // Walking off an edge starts a fall unless grappling, already airborne,
                // input-locked, winding up a jump, sliding or backdashing.
                _CanFall = CanFall();
                var willFall = _CanFall && !Grappling;
                if (willFall && !Jumping && !LockInput && !JumpWindup && !Sliding && !Backdashing) {
                    PrepareJump();
                    Jumping = true;
                    JumpApex = true;
                    _WallJumpReversal = 0;
                    EventBus.Broadcast(this, "Fall", TriggerContext);

                    PlayAnimation("Stand to Jump 2");

                    // The fall starts with one gravity step of downward speed.
                    _Velocity.Y = (float)Game.FallAcceleration / 3600;
                } else if (ObstructedX && ((Jumping && JumpApex) || Grappling) &&
                  (Controller.GetControlState("Jump"))) {
                    // Pressing into a wall while falling or swinging wall-jumps if jump is held
                    // and was first pressed within the input grace time. That time is measured on
                    // the global clock, not LocalTime.
                    var now = Squared.Util.Time.Ticks;
                    var firstPress = Game.InputControls.Jump.FirstEventTime;
                    var firstPressAllowed = firstPress + TimeSpan.FromSeconds((float)InputControls.GraceTime).Ticks;
                    if (now <= firstPressAllowed)
                        MaybeJump();
                }

                // Post-update collision work is skipped while input is locked, for example during
                // a mantle.
                if (!LockInput)
                    PostUpdate(Obstruction.X);

                // Example: a blocked slide arms the countdown at 2. After the warmup it drops to 1
                // this update and to 0 on the next one, which cancels the slide. Unblocked updates
                // let it go negative.
                if (Sliding && CanCancelSlide()) {
                    if ((_ShouldCancelSlide -= 1) == 0)
                        CancelSlide();
                }
            }
        }

        /// <summary>
        /// Uses the first collision shape to find an overlapping interactable. Losing the target
        /// mid-interaction ends the interaction with the old target.
        /// </summary>
        protected void UpdateInteraction () {
            _InteractionVisitor.objectShape = GetCollisionList()[0];

            var previousTarget = InteractionTarget;
            InteractionTarget = RuntimeLevel.ObstructionTest(_InteractionVisitor, ObstructionFlags.All) as IInteractable;

            if (Interacting && (previousTarget != null) && (InteractionTarget == null))
                EndInteract(previousTarget);
        }

        /// <summary>
        /// Shows the target's prompt only when an interaction could actually start now.
        /// </summary>
        public string GetInteractLegend () {
            if (CanInteract())
                return InteractionTarget.GetInteractLegend();
            else
                return null;
        }

        /// <summary>
        /// The talk prompt appears only when talking is enabled, out of combat, not clinging and
        /// overlapping the companion.
        /// </summary>
        public string GetTalkLegend () {
            if (!this.RuntimeLevel.Players.Kimiya.EnableTalk)
                return null;

            if (CombatStatus)
                return null;

            if (LedgeClinging)
                return null;

            if (RuntimeLevel.Players.Kimiya.Bounds.Intersects(this.Bounds))
                return "Legend_Kimiya_Talk";

            return null;
        }

        /// <summary>
        /// Animation wrapper mapping frames 3 to 8 onto switch travel. Switch Off uses 4 to 9, and
        /// both crank directions use 5 to 9.
        /// </summary>
        protected IEnumerator<AnimCmd> Animation_Switch_On (IEnumerator<AnimCmd> inner) {
            return Animation_Interact(inner, 3, 8);
        }

        protected IEnumerator<AnimCmd> Animation_Switch_Off (IEnumerator<AnimCmd> inner) {
            return Animation_Interact(inner, 4, 9);
        }

        protected IEnumerator<AnimCmd> Animation_Crank (IEnumerator<AnimCmd> inner) {
            return Animation_Interact(inner, 5, 9);
        }

        protected IEnumerator<AnimCmd> Animation_Crank_Reverse (IEnumerator<AnimCmd> inner) {
            return Animation_Interact(inner, 5, 9);
        }

        /// <summary>
        /// Passes through the inner animation, and after each step drives the target's angle from
        /// how far the current frame lies between minFrame and maxFrame. Facing right reverses the
        /// mapping.
        /// </summary>
        protected IEnumerator<AnimCmd> Animation_Interact (IEnumerator<AnimCmd> inner, int minFrame, int maxFrame) {
            using (inner) {
                while (inner.MoveNext()) {
                    yield return inner.Current;

                    int currentFrame = Animator.Frame;
                    // Example: Switch On at frame 5 gives (5−3)/(8−3) = 0.4, or 0.6 when facing
                    // right.
                    float animPosn = (float)(currentFrame - minFrame) / (float)(maxFrame - minFrame);
                    animPosn = MathHelper.Clamp(animPosn, 0f, 1f);
                    if (Facing > 0)
                        animPosn = 1f - animPosn;

                    // A switch is lerped between its off and on angles. A crank goes from 360 down
                    // to 0.
                    var kSwitch = InteractionTarget as RuntimeSwitch;
                    var kCrank = InteractionTarget as RuntimeCrank;
                    if (kSwitch != null) {
                        kSwitch.LockAngle = MathHelper.Lerp((float)RuntimeSwitch.OffAngle, (float)RuntimeSwitch.OnAngle, animPosn);
                    } else if (kCrank != null) {
                        kCrank.LockAngle = MathHelper.Lerp(360f, 0f, animPosn);
                        // When the crank stops turning, the lock is released and the animation
                        // jumps to its final frame for the facing, then ends early.
                        if (!kCrank.IsTurning) {
                            kCrank.LockAngle = null;
                            int finalFrame = (Facing < 0) ? minFrame : maxFrame;
                            yield return new SetFrame {
                                Group = Animator.Group,
                                Frame = finalFrame
                            };
                            yield break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// EndMantle runs through Finally when the animation finishes, or when this enumerator is
        /// disposed early.
        /// </summary>
        protected IEnumerator<AnimCmd> Animation_Mantle (IEnumerator<AnimCmd> inner) {
            using (Finally.Do(EndMantle))
            using (inner) {
                while (inner.MoveNext()) {
                    yield return inner.Current;
                }
            }
        }

        /// <summary>
        /// After a hit animation ends, returns to the pose that matches the stance.
        /// </summary>
        protected IEnumerator<AnimCmd> Animation_Hit (IEnumerator<AnimCmd> inner) {
            using (inner) {
                while (inner.MoveNext()) {
                    yield return inner.Current;
                }
            }

            if (Jumping) {
                PlayAnimation("Jump");
            } else if (Crouching) {
                PlayAnimation("Crouch");
            } else
                PlayAnimation("Stand");
        }

        /// <summary>
        /// WallJumping is true only while this wall-jump animation runs and is cleared when it ends
        /// or is disposed.
        /// </summary>
        protected IEnumerator<AnimCmd> Animation_WallJump (IEnumerator<AnimCmd> inner) {
            using (Finally.Do(() => WallJumping = false))
            using (inner) {
                WallJumping = true;

                while (inner.MoveNext()) {
                    yield return inner.Current;
                }
            }
        }

        /// <summary>
        /// Footstep triggers raise dust only on the ground.
        /// </summary>
        public void Footstep (TriggerInfo ti) {
            if (Jumping)
                return;

            Dust(ti.Location, 12, 1);
        }

        /// <summary>
        /// Kills upward speed, keeps two thirds of horizontal speed and marks the apex so the
        /// descent logic takes over.
        /// </summary>
        public void HitHead () {
            _Velocity = new Vector2(_Velocity.X * 0.66f, 0);
            EventBus.Broadcast(this, "HitHead", null);
            Game.SpawnSmokePuff(Position - new Vector2(0, Obstruction.Y), (int)Math.Floor(Obstruction.X * 0.5f), 1.0f);
            JumpApex = true;
        }

        /// <summary>
        /// Fall damage scales linearly between the two thresholds. Example: 600 units gives
        /// (600−500)/(750−500) = 0.4, or 40 of 100 health; 750 or more deals at least all of it;
        /// under 500 deals none.
        /// </summary>
        public void Landing () {
            var fallDistance = FallDistance;
            Jumping = false;
            _WallJumpReversal = 0;
            FallDistance = 0;

            float falloff = ((fallDistance - (float)FallInjuryThreshold) / ((float)FallDeathThreshold - (float)FallInjuryThreshold));
            if (falloff >= 0) {
                Injure(this, (float)HealthMax * falloff);
                Game.SpawnCrushSpray(new Vector2(0, -1), this.Bounds);
            }

            EventBus.Broadcast(this, "Landing", TriggerContext);

            Dust(Position, (int)Math.Floor(Obstruction.X * 0.5f), 1.0f);
        }

        /// <summary>
        /// Any hit, even one absorbed by invulnerability, keeps combat status alive. An applied hit
        /// ends this character's own attack chain.
        /// </summary>
        public bool Injure (IHasAnchor source, float damage) {
            var now = LocalTime.Ticks;
            LastCombatTime = now;
            if (InvulnerableUntil >= now)
                return false;

            HealthPool.Injure(source, damage);
            if (AttackChain.IsActive)
                AttackChain.End();
            return true;
        }

        /// <summary>
        /// Death clears actions, zeroes health, plays the death animation and immediately starts
        /// the reunion teleport.
        /// </summary>
        protected void Die (IHasAnchor source) {
            Cancel();

            HealthPool.Health = 0;
            this.Dead = true;

            EventBus.Broadcast(this, "KilledBy", source);
            PlayAnimation("Death");

            AttemptReunion();
        }

        /// <summary>
        /// Ignored when dead. It clears actions and the wall-jump wind-up, stops upward motion,
        /// grants FlinchInvulnerability (1 s) and stands up when there is room.
        /// </summary>
        protected void OnFlinch (IHasAnchor source, int direction) {
            if (Dead)
                return;

            EventBus.Broadcast(this, "Flinch", null);

            Cancel();
            WallJumpWindup = false;

            if (_Velocity.Y < 0) {
                _Velocity.Y = 0f;
            }

            if (Jumping)
                JumpApex = true;

            InvulnerableUntil = LocalTime.Ticks + TimeSpan.FromSeconds((float)FlinchInvulnerability).Ticks;

            _FlinchDirection = direction;
            PlayAnimation("Flinch");

            if (CanUnCrouch())
                Crouching = false;
        }

        /// <summary>
        /// Starts the teleport clock and locks input. UpdateMotion then runs UpdateTeleport until
        /// the character is moved.
        /// </summary>
        public void PerformTeleport () {
            EventBus.Broadcast(this, "BeginTeleport", null);
            _TeleportStartTime = (float)LocalTime.Seconds;
            _TeleportEndTime = _TeleportStartTime + (float)TeleportAnimationLength;
            Teleporting = true;
            TeleportRecovering = false;
            LockInput = true;
        }

        /// <summary>
        /// Returns false when a teleport is already running, so repeated calls do not restart it.
        /// </summary>
        public bool AttemptReunion () {
            if (Teleporting)
                return false;

            PerformTeleport();
            return true;
        }

        /// <summary>
        /// Draws the health orb in layered batches above the HUD base, sorted from +2 to +6: tinted
        /// fill, optional pulsing glow, alpha shade, additive highlight and subtractive shadow. The
        /// fill shifts from green to red as health drops.
        /// </summary>
        protected void DrawHealthHUD (Vector2 pos, float scale) {
            float healthFactor = (HealthPool.Health / (float)HealthMax);

            var healthyColor = new Color(0.2f, 0.8f, 0.2f, 1.0f);
            var unhealthyColor = new Color(0.6f, 0.0f, 0.0f, 1.0f);

            var orbColor = Color.Lerp(healthyColor, unhealthyColor, 1f - healthFactor);

            var now = (float)LocalTime.Seconds;
            var hudImages = Game.HUDImages;
            var origin = new Vector2(0.5f, 0.5f);

            scale *= 0.27f;

            // The glow appears below a third of health or at 90% and above. Example: 20% health
            // gives (0.33−0.2)×3.03 ≈ 0.39; full health gives 0.1×6.6 = 0.66.
            var extraBlend = 0.0f;
            if (healthFactor < 0.33f)
              extraBlend = (0.33f - healthFactor) * 3.030303f;
            else if (healthFactor >= 0.9f)
              extraBlend = (healthFactor - 0.9f) * 6.6f;

            using (var batch = Game.BeginBitmapBatch(false, (int)HUDSortBases.Commonwealth + 2, BlendModes.AlphaPremultiplied)) {
                batch.Add(new BitmapDrawCall {
                    ImageRef = hudImages["orb_color"],
                    Position = pos,
                    Color = orbColor,
                    ScaleF = scale,
                    Origin = origin
                });
            }

            if (extraBlend > 0.0f) {
                using (var addBatch = Game.BeginBitmapBatch(false, (int)HUDSortBases.Commonwealth + 3, BlendModes.Additive)) {
                    orbColor = (healthFactor > 0.5f) ? new Color(0.1f, 0.65f, 0.1f) : new Color(0.65f, 0.1f, 0.1f);

                    var step = 0.1f;
                    // Draws a stack of copies at one-tenth steps across a second of Pulse phase,
                    // each scaled and faded by the pulse, to make the glow ring.
                    for (float i = now; i <= now + 1; i += step) {
                        float newScale = Arithmetic.Pulse(i, scale * 1.75f, scale);

                        addBatch.Add(new BitmapDrawCall {
                            ImageRef = hudImages["orb_color"],
                            Position = pos,
                            Color = new Color(orbColor, (i % (step * 15)) * Arithmetic.Pulse(i, 0.01f, 0.06f) * extraBlend),
                            Scale = new Vector2(newScale, newScale),
                            Origin = origin
                        });
                    }
                }
            }

            using (var decBatch = Game.BeginBitmapBatch(false, (int)HUDSortBases.Commonwealth + 4, BlendModes.AlphaPremultiplied)) {
                decBatch.Add(new BitmapDrawCall {
                    ImageRef = hudImages["orb_alpha"],
                    Position = pos,
                    Color = new Color(1f, 1f, 1f, 0.4f),
                    Scale = new Vector2(scale, scale),
                    Origin = origin,
                });
            }

            using (var decBatch = Game.BeginBitmapBatch(false, (int)HUDSortBases.Commonwealth + 5, BlendModes.Additive)) {
                decBatch.Add(new BitmapDrawCall {
                    ImageRef = hudImages["orb_add"],
                    Position = pos,
                    Color = new Color(1f, 1f, 1f, 0.35f),
                    Scale = new Vector2(scale, scale),
                    Origin = origin,
                });
            }

            using (var batch = Game.BeginBitmapBatch(false, (int)HUDSortBases.Commonwealth + 6, BlendModes.Subtractive)) {
                batch.Add(new BitmapDrawCall {
                    ImageRef = hudImages["orb_sub"],
                    Position = pos,
                    Color = new Color(1f, 1f, 1f, 0.35f),
                    Scale = new Vector2(scale, scale),
                    Origin = origin,
                });
            }
        }

        /// <summary>
        /// Draws the HUD panel, the attack chain counter with a total-damage readout, the combo
        /// window ring, the health orb, experience and the control prompts, all positioned from the
        /// panel's scaled size and the configured edge distance.
        /// </summary>
        protected void DrawHUD () {
            var comboImage = Game.HUDImages["ability_health_bg"];
            var hudScale = Game.Settings.HUDSize;
            var comboSize = comboImage.Size.ToVec2() * hudScale;
            var comboPosition = new Vector2(Game.ViewportWidth * Game.Settings.HUDDistanceFromEdge, Game.ViewportHeight * (1 - Game.Settings.HUDDistanceFromEdge));
            var comboCenterPosition = new Vector2(comboPosition.X, comboPosition.Y - comboSize.Y);

            using (var batch = Game.BeginBitmapBatch(false, (int)HUDSortBases.Commonwealth + 1, BlendModes.AlphaPremultiplied)) {
              batch.Add(new BitmapDrawCall(
                 comboImage.Texture,
                 comboCenterPosition,
                 comboImage.TextureRegion
              ) { ScaleF = hudScale } );
            }

            var hits = AttackChain.GetHitCount();

            // The chain display fades out over AttackChainDisplayFadeTime (5 s) after the chain
            // ends. Example: 2.5 s after the end the alpha is 0.5.
            var attackChainDisplayAlpha = (1f - MathHelper.Clamp(AttackChain.TimeSinceEnd / (float)AttackChainDisplayFadeTime, 0f, 1f)) * (float)AttackChainDisplayOpacity;
            if (hits >= 1) {
                using (var batch = Game.BeginBitmapBatch(false, (int)HUDSortBases.Commonwealth + 2, BlendModes.AlphaPremultiplied))
                using (var sb = Game.BeginStringBatch((int)HUDSortBases.Commonwealth + 3)) {
                    var drawPosition = new Vector2(comboCenterPosition.X, comboCenterPosition.Y - ((Game.Font.LineSpacing + 6f) * hudScale));

                    var damageCall = new StringDrawCall(
                      Math.Round(AttackChain.TotalDamage).ToString(), new Vector2(drawPosition.X, drawPosition.Y),
                      new Color(1.0f, 1.0f, 1.0f, attackChainDisplayAlpha), hudScale);
                    sb.Add(damageCall);

                    // The Damage label sits right of the number and slightly lower, and the chain
                    // links start past the label.
                    var valueMeasurement = sb.Measure(ref damageCall);
                    drawPosition.X += valueMeasurement.X * 0.9f;
                    drawPosition.Y += valueMeasurement.Y * 0.45f;

                    damageCall.Position = new Vector2(drawPosition.X, drawPosition.Y - 4f * hudScale);
                    damageCall.Scale = 0.7f * hudScale;
                    damageCall.Text = "Damage";
                    sb.Add(damageCall);

                    var labelMeasurement = sb.Measure(ref damageCall);
                    drawPosition.X += (labelMeasurement.X + 8);
                    drawPosition.Y -= valueMeasurement.Y * 0.45f;

                    drawPosition = drawPosition.Round();

                    var chainImage = Game.HUDImages["combo_chain"];
                    var spriteSize = new Vector2(48f / chainImage.Texture.Width, 32f / chainImage.Texture.Height);
                    var separation = (float)AttackChainStepSize * hudScale;

                    var flashAlpha = 0f;
                    // The newest link flashes white for AttackChainFlashDuration after the chain
                    // starts.
                    if (AttackChain.IsActive)
                        flashAlpha = 1 - MathHelper.Clamp((float)TimeSpan.FromTicks(LocalTime.Ticks - AttackChain.StartTime).TotalSeconds / (float)AttackChainFlashDuration, 0f, 1f);

                    var linkCall = new BitmapDrawCall(
                        chainImage.Texture, drawPosition,
                        new Bounds(Vector2.Zero, spriteSize)
                    );
                    linkCall.ScaleF = hudScale;
                    linkCall.Origin = new Vector2(0, 0);
                    linkCall.MultiplyColor = new Color(attackChainDisplayAlpha, attackChainDisplayAlpha, attackChainDisplayAlpha, attackChainDisplayAlpha);
                    // At most 16 links are drawn. Sprite choice by count: 1 hit uses sprite 0; 2
                    // hits use 1 then 2; 4 hits use 1, 3, 3, 4. The second link shifts by
                    // AttackChainStepOffset and the last one by one more unit.
                    hits = Math.Min(hits, 16);
                    for (var i = 0; i < hits; i++) {
                        var sprite = 3;
                        if (i == 0)
                            sprite = (hits > 1) ? 1 : 0;
                        else if (i == 1) {
                            drawPosition.X += (float)AttackChainStepOffset;
                            sprite = (hits == 2) ? 2 : 3;
                        } else if (i == hits - 1) {
                            drawPosition.X -= 1;
                            sprite = 4;
                        }

                        if (i == (hits - 1))
                            linkCall.AddColor = new Color(1.0f, 1.0f, 1.0f, flashAlpha);

                        linkCall.Position = drawPosition;
                        linkCall.TextureRegion.TopLeft = new Vector2(spriteSize.X * sprite, 0);
                        linkCall.TextureRegion.BottomRight = linkCall.TextureRegion.TopLeft + spriteSize;
                        batch.Add(ref linkCall);
                        drawPosition.X += separation;
                    }
                }
            }

            using (var iconBatch = Game.BeginBitmapBatch(false, (int)HUDSortBases.Commonwealth + 6, BlendModes.AlphaPremultiplied))
            using (var primBatch = Game.BeginPrimitiveBatch(false, (int)HUDSortBases.Commonwealth + 5, BlendModes.Alpha)) {
                // The ring shows the combo window that remains, or the botch cooldown in red while
                // botched. Its radius is 44×hudScale times that ratio.
                var ratio = ComboWindowStatus;

                // We do this so that while we are botched, we show the cooldown instead.
                var botchedRatio = ComboBotchedStatus;
                var botched = botchedRatio > 0;
                if (botched)
                    ratio = botchedRatio;

                float radius = 44f * hudScale, radiusScaled = radius * ratio;
                var buttonColor = botched ? Color.Red : Color.White;
                var baseColor = new Color(255, (byte)(255 * (botched ? 0 : 1)), (byte)(255 * (botched ? 0 : 1)), (byte)(ratio * 255));
                var position = comboCenterPosition + (comboSize * new Vector2(0.31f, 0.48f));
                Primitives.FilledRing(primBatch, position, 0f, radius, new Color(0.33f, 0.33f, 0.33f, 1.0f), new Color(0.33f, 0.33f, 0.33f, 0.0f));

                if (radiusScaled > 0)
                    Primitives.FilledRing(primBatch, position, 0f, radiusScaled, buttonColor, baseColor);

                var attackAlpha = 1f;
                var abilityImage = Game.AbilityImages["dagger"];
                iconBatch.Add(new BitmapDrawCall {
                    ImageRef = abilityImage,
                    ScaleF = hudScale * 0.45f,
                    Origin = new Vector2(0.5f, 0.5f),
                    Color = new Color(attackAlpha, attackAlpha, attackAlpha, attackAlpha),
                    Position = position
                });
            }

            DrawHealthHUD(
              comboCenterPosition + new Vector2(0.7625f, 0.615f) * comboSize, hudScale
            );

            ExperienceDisplay.Draw(comboCenterPosition + new Vector2(0, -20 * hudScale), hudScale);

            // Prompts go in two slots: a ledge-cling hint alone while clinging, otherwise the
            // interact and talk legends, either of which may be null.
            if (!Game.Paused) {
                using (var controlPrompts = BufferPool<string>.Allocate(2)) {
                    if (LedgeClinging) {
                        controlPrompts.Data[0] = "Legend_LedgeCling";
                        controlPrompts.Data[1] = null;
                    } else {
                        controlPrompts.Data[0] = GetInteractLegend();
                        controlPrompts.Data[1] = GetTalkLegend();
                    }

                    Game.DrawInputOverlay(controlPrompts.Data);
                }
            }
        }

        /// <summary>
        /// Chooses the tint, draws with the display facing swapped in, then restores gameplay
        /// facing. In the HUD pass it also refreshes and draws aiming before the HUD.
        /// </summary>
        public override void Draw (DrawFlags flags) {
            var now = LocalTime.Ticks;
            var nowSeconds = (float)LocalTime.Seconds;

            var invulnerable = InvulnerableUntil > now;
            MultiplyColor = Color.White;
            if (invulnerable) {
                var elapsed = InvulnerableUntil - now;
                // During the last quarter second of invulnerability the flashing fades out.
                // Example: 0.1 s left gives ramp 0.6, which is subtracted from the pulse.
                float ramp = 1f - MathHelper.Clamp((float)elapsed / (Time.SecondInTicks / 4), 0f, 1f),
                 pulse = MathHelper.Clamp(Arithmetic.Pulse(nowSeconds * (float)InvulnerabilityFlashSpeed, 0.15f, 0.75f) - ramp, 0, 1);
                AddColor = new Color((pulse * 0.5f), (pulse * 0.75f), pulse, pulse);
            } else if (ChainLock != null) {
                AddColor = ChainLock.GetColor();
            } else if (Teleporting || TeleportRecovering) {
                // While teleporting the tint rises to 2.75. Brightening saturates at 1, and the
                // multiply colour darkens as the tint goes from 1 to 2. Recovery runs the tint
                // back down from 2 to 0.
                var tint = Teleporting ? (nowSeconds - _TeleportStartTime) / (_TeleportEndTime - _TeleportStartTime) * 2.75f :
                    2.0f - MathHelper.Clamp(((nowSeconds - _TeleportEndTime) / (float)TeleportRecoveryTime) * 2.0f, 0, 2.0f);
                var tintValue = MathHelper.Clamp(tint, 0.0f, 1.0f);
                AddColor = new Color(tintValue, tintValue, tintValue, tintValue);

                var invTintValue = 1 - MathHelper.Clamp(tint - 1, 0f, 1f);
                MultiplyColor = new Color(invTintValue, invTintValue, invTintValue, invTintValue);
            } else
                AddColor = Color.TransparentBlack;

            var oldFacing = Facing;
            Facing = GetFacing(Facing);

            base.Draw(flags);

            Facing = oldFacing;

            // Aim is recomputed here, during drawing, only while aiming.
            if (flags.Check(DrawFlags.HUD)) {
                if (this.Aiming) {
                    UpdateAim();
                    DrawAiming();
                }

                DrawHUD();
            }
        }

        /// <summary>
        /// Null outside teleports. Otherwise the alpha is the square of 1.2×progress, clamped.
        /// Example: progress 0.5 gives 0.6, squared to 0.36.
        /// </summary>
        public Color? GetTeleportColor () {
            if (!Teleporting && !TeleportRecovering)
                return null;

            var now = (float)LocalTime.Seconds;
            var fade = Teleporting ? (now - _TeleportStartTime) / (_TeleportEndTime - _TeleportStartTime) : 1.0f - MathHelper.Clamp((now - _TeleportEndTime) / (float)TeleportRecoveryTime, 0, 1);
            var opacity = MathHelper.Clamp(fade * 1.2f, 0, 1);
            return new Color(1f, 1f, 1f, opacity * opacity);
        }

        public float Health {
            get {
                return HealthPool.Health;
            }
        }

        /// <summary>
        /// As an audio emitter the character sits at the camera's listener with no velocity or
        /// facing, so its cues play without positional offset.
        /// </summary>
        Vector2 Framework.IAudioEmitter.Position {
            get {
                return Game.Camera.ListenerPosition;
            }
        }

        Vector2 Framework.IAudioEmitter.Velocity {
            get {
                return Vector2.Zero;
            }
        }

        int Framework.IAudioEmitter.Facing {
            get {
                return 0;
            }
        }

        /// <summary>
        /// Tuning values, each cast to float or int at use. Values passed to TimeSpan.FromSeconds
        /// or compared with LocalTime seconds are durations in seconds.
        /// </summary>
        public static Constant<float> AirborneAcceleration = 0.165f;
        public static Constant<float> AirborneMovingAcceleration = 0.06f;
        public static Constant<float> AttackChainDisplayFadeTime = 5;
        public static Constant<float> AttackChainDisplayOpacity = 1;
        public static Constant<float> AttackChainDisplayPulseRate = 1;
        public static Constant<float> AttackChainFlashDuration = 0.33f;
        public static Constant<float> AttackChainMinDuration = 0.2f;
        public static Constant<float> AttackChainStepOffset = -7;
        public static Constant<float> AttackChainStepSize = 32;
        public static Constant<float> AttackSpeedMax = 1.66f;
        public static Constant<float> AttackSpeedMin = 0.66f;
        public static Constant<float> BackdashDecay = 0.33f;
        public static Constant<float> BackdashHold = 0.1f;
        public static Constant<float> BackdashSpeed = 11;
        public static Constant<float> BackdashFallSpeed = 4.5f;
        public static Constant<float> BasicAttackChainDuration = 0.5f;
        public static Constant<float> CameraHeight = 72f;
        public static Constant<float> ChainedTimeScale = 0.5f;
        public static Constant<float> CombatRampDownDuration = 1.75f;
        public static Constant<float> CombatRampUpDuration = 0.75f;
        public static Constant<float> CombatTimeout = 15; // seconds
        public static Constant<float> ComboAttackBotchCooldown = 1.1f;
        public static Constant<float> ComboAttackBotchSpeedPenalty = 0.25f;
        public static Constant<float> ComboAttackChainDuration = 0.45f;
        public static Constant<float> ComboAttackChainPenalty = 0.1f;
        public static Constant<float> ComboAttackDamageBonus = 0.12f;
        public static Constant<float> ComboAttackDamageMultiplier = 0.35f;
        public static Constant<float> ComboAttackSpeedBonus = 0.11f;
        public static Constant<float> ComboAttackWindowDecay = 0.1f;
        public static Constant<float> ComboAttackWindowDuplicationPenalty = 0.125f;
        public static Constant<float> ComboAttackWindowMax = 0.4f;
        public static Constant<float> ComboAttackWindowMin = 0.025f;
        public static Constant<float> CrouchDecelerationFactor = 0.175f;
        public static Constant<float> DeathInvulnerability = 4;
        public static Constant<float> DragThreshold = 6.75f;
        public static Constant<float> FallDeathThreshold = 750f;
        public static Constant<float> FallInjuryThreshold = 500f;
        public static Constant<float> FallSpeed = 10f;
        public static Constant<float> FlinchDecay = 0.3f;
        public static Constant<float> FlinchHold = 0.025f;
        public static Constant<float> FlinchInvulnerability = 1;
        public static Constant<float> FlinchSpeed = 9f;
        public static Constant<float> FlinchThreshold = 20;
        public static Constant<float> FlinchThresholdDecay = 1;
        public static Constant<float> HealthMax = 100;
        public static Constant<float> HealthPassiveRegen = 0.66f;
        public static Constant<float> HealthRegenDelayTime = 5;
        public static Constant<float> HealthRegenRampTime = 3;
        public static Constant<float> HookCooldown = 2;
        public static Constant<float> InitialJumpVelocity = -8.2f;
        public static Constant<float> InteractTweenLength = 0.33f;
        public static Constant<float> InputXMultiplier = 1.15f;
        public static Constant<float> InvulnerabilityFlashSpeed = 2.5f;
        public static Constant<float> JumpLandingPredictionDistance = 50f;
        public static Constant<float> JumpLandingPredictionThreshold = 40;
        public static Constant<float> JumpVelocityMax = -10;
        public static Constant<float> JumpRecoveryDecelerationFactor = 0.05f;
        public static Constant<float> LedgeClingAlignment = 70f;
        public static Constant<float> LedgeClingCameraPanDuration = 0.33f;
        public static Constant<float> LedgeClingDistance = 4f;
        public static Constant<float> LedgeClingHeightMax = 87f;
        public static Constant<float> LedgeClingHeightMin = 54f;
        public static Constant<float> MantleCameraPanDuration = 0.4f;
        public static Constant<float> MantleFudgeFactor = 6f;
        public static Constant<float> MantleHeightMax = 100f;
        public static Constant<float> MantleHeightMin = 40f;
        public static Constant<float> MovingAcceleration = 0.6f;
        public static Constant<float> ObstructionHeight = 142f;
        public static Constant<float> ObstructionWidth = 46f;
        public static Constant<float> PunchAttackDamageMax = 14f;
        public static Constant<float> PunchAttackDamageMin = 9f;
        public static Constant<float> ReunionDelayTime = 2.5f;
        public static Constant<float> RunSpeed = 8.5f;
        public static Constant<float> SlashAttackDamageMax = 23f;
        public static Constant<float> SlashAttackDamageMin = 18f;
        public static Constant<float> SlideAttackDamageMax = 8f;
        public static Constant<float> SlideAttackDamageMin = 4f;
        /// <summary>
        /// Counted in UpdateMotion calls, not seconds.
        /// </summary>
        public static Constant<int> SlideCancelDelay = 2;
        public static Constant<float> SlideDecay = 0.5f;
        public static Constant<float> SlideHold = 0.1f;
        public static Constant<float> SlideSpeed = 14f;
        public static Constant<float> SlideFallSpeed = 4.5f;
        public static Constant<float> SlideWarmup = 0.5f;
        public static Constant<float> SlideCooldown = 1f;
        public static Constant<float> StandingAcceleration = 0.4f;
        public static Constant<float> SwingAcceleration = 0.3f;
        public static Constant<float> SwingDeceleration = 0.4f;
        public static Constant<float> SwingSpeed = 4.25f;
        public static Constant<float> TeleportAnimationLength = 2.5f;
        public static Constant<float> TeleportRecoveryTime = 0.5f;
        public static Constant<float> WallJumpDistance = 6f;
        public static Constant<float> WallJumpShove = 12.1f;
        public static Constant<float> WallJumpVelocityDelta = -12.1f;
        public static Constant<float> WallJumpVelocityThreshold = -5.5f;

        /// <summary>
        /// Slash counterpart of Input_Attack, without the interaction attempt. Releases are
        /// consumed but do nothing.
        /// </summary>
        internal bool Input_SpecialAttack (InputControl c, InputEvent e) {
            if (e.Type == InputEventType.RepeatPress)
                return false;
            if (Game.Paused)
                return false;
            if (LockInput)
                return false;
            if (Flinching)
                return false;
            if (Interacting)
                return false;

            if (e.Type == InputEventType.Press) {
                AttemptAttack(Attack.Slash);
                return true;
            } else if (e.Type == InputEventType.Release) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts the botch cooldown, which blocks combos and slows attacks, and ends this
        /// character's own attack chain.
        /// </summary>
        internal void BotchedCombo () {
            EventBus.Broadcast(this, "BotchedCombo", ComboCounter);
            ComboBotchedUntil = LocalTime.Ticks + TimeSpan.FromSeconds((float)ComboAttackBotchCooldown).Ticks;

            if (AttackChain.IsActive)
                AttackChain.End();
        }

        /// <summary>
        /// Example: velocity (3, −4) has length 5, so attachment leaves (5, 0), keeping horizontal
        /// direction but capping speed at RunSpeed.
        /// </summary>
        public void HookAttached () {
            var initialVelocity = _Velocity;

            // Grapple attachment reduces your vertical speed significantly
            _Velocity.Y = 0;

            // Grapple attachment can increase your horizontal speed to maintain momentum
            _Velocity.X = Math.Min(initialVelocity.Length(), (float)RunSpeed) * Math.Sign(initialVelocity.X);

            Jumping = false;
        }

        /// <summary>
        /// An attached hook hands its swing velocity back, with upward speed boosted by half, and
        /// the character falls when there is open space below. Any hook is then set to retract.
        /// </summary>
        protected void DetachHook () {
            if (Hook != null) {
                if (!Hook.Retracting && Hook.Stopped) {
                    var ignored = false;
                    Velocity = Hook.ComputeVelocity(GrappleFrom, Velocity, true, ref ignored, ref ignored);

                    // Grapple detachment increases your vertical speed significantly
                    if (_Velocity.Y < 0)
                        _Velocity.Y *= 1.5f;

                    if (_CanFall) {
                        Jumping = true;
                        PlayAnimation("Stand to Jump");
                    } else
                        Jumping = false;
                }

                Hook.Retracting = true;
                Hook.Stopped = false;
            }
        }

        /// <summary>
        /// Swinging needs an attached, non-retracting hook that is above the character.
        /// </summary>
        public bool Grappling {
            get {
                return (Hook != null) && Hook.Stopped && !Hook.Retracting && (Hook.Position.Y < Position.Y);
            }
        }

        internal void UpdateGrappleMotion (ref Vector2 actualVelocity, ref bool ObstructedX, ref bool ObstructedY) {
            actualVelocity = Hook.ComputeVelocity(GrappleFrom, Velocity, false, ref ObstructedX, ref ObstructedY);

            if (ObstructedX)
                _Velocity.X = 0;
            if (ObstructedY)
                _Velocity.Y = 0;
        }

        /// <summary>
        /// grappleDirection is 0 when the hook rotation equals π/2 and 1 when it is π/2 away.
        /// Off-centre swings are braked toward that angle. Stick pushes range from full
        /// SwingAcceleration at that angle down to 15% of it; for example 0.045 at the extreme.
        /// </summary>
        internal void UpdateGrappleInput (ref Vector2 accel, ref Vector2 decel, ref float speedFactor) {
            var idealRotation = (float)(Math.PI / 2);
            var position = HookPosition.FromXY(Hook.Position, GrappleFrom);
            var grappleDirection = Math.Abs(position.Rotation - idealRotation) / (float)(Math.PI / 2);
            var dSign = Math.Sign(position.Rotation - idealRotation);

            if (_CanFall)
                decel.X += (float)SwingDeceleration * dSign * (grappleDirection * 1.35f) * Hook.ComputeRotationScale(position.Distance);

            if (Controller.GetControlState("Left"))
                accel.X -= (float)SwingAcceleration * ((1 - grappleDirection) * 0.85f + 0.15f);
            else if (Controller.GetControlState("Right"))
                accel.X += (float)SwingAcceleration * ((1 - grappleDirection) * 0.85f + 0.15f);
            else
                decel.X += Velocity.X * -0.014f;

            // Below the minimum rope length the character is pushed down and upward speed is cut.
            // At the maximum, downward speed is cut. In between, Up and Down reel at the stick's
            // strength.
            if (position.Distance < (float)GrapplingHook.MinimumDistance) {
                accel.Y = (float)SwingAcceleration;
                if (_Velocity.Y < 0) {
                    _Velocity.Y = 0;
                    return;
                }
            } else if (position.Distance >= (float)GrapplingHook.MaximumDistance) {
                if (_Velocity.Y > 0) {
                    _Velocity.Y = 0;
                    return;
                }
            } else {
                if (Controller.GetControlState("Up")) {
                    speedFactor = Controller.GetControlValue("Up");
                    accel.Y -= (float)SwingAcceleration;
                } else if (Controller.GetControlState("Down")) {
                    speedFactor = Controller.GetControlValue("Down");
                    accel.Y += (float)SwingAcceleration;
                } else {
                    decel.Y += (float)SwingDeceleration * -Math.Sign(Velocity.Y);
                }
            }
        }

        /// <summary>
        /// Any existing hook is detached first. A hook still retracting, a cooldown under
        /// HookCooldown (2 s) or a missing or NaN aim direction stops the launch.
        /// </summary>
        protected void LaunchHook () {
            DetachHook();

            if (Hook != null)
                return;

            // Don't allow it to be used too frequently
            if (SpecialAbilityCooldownStatus < 1)
                return;

            var direction = AimDirection;
            if ((direction.LengthSquared() <= 0) || float.IsNaN(direction.X) || float.IsNaN(direction.Y))
                return;

            Hook = new GrapplingHook(this, GrappleFrom, direction);
            Game.Components.Add(Hook);

            LastHookTime = (float)LocalTime.Seconds;
        }

        /// <summary>
        /// Draws the spinning crosshair at the aim point, at full alpha with a flickering chain
        /// preview when the aim has locked onto a surface.
        /// </summary>
        protected void DrawAiming () {
            using (var batch = Game.BeginBitmapBatch(true, (int)(HUDSortBases.Commonwealth), BlendModes.AlphaPremultiplied)) {
                var rotation = (float)(Time.Seconds / 3.0 * Math.PI * 2.0);
                var position = AimPosition;

                if (AimLocked) {
                    var origin = GrappleFrom;
                    var brightness = (float)(Time.Seconds % 1.0) * 0.2f + 0.3f;
                    GrapplingHook.DrawChain(batch, Game.ChainLink, origin, position, new Color(brightness, brightness, brightness, brightness));
                }

                var alpha = AimLocked ? 1f : 0.5f;
                batch.Add(new BitmapDrawCall(
                    Game.Crosshair, position, new Bounds(Vector2.Zero, Vector2.One),
                    new Color(alpha, alpha, alpha, alpha), Vector2.One, new Vector2(0.5f, 0.5f), rotation
                ));
            }
        }

        /// <summary>
        /// Uses the Right Hand marker of the current frame, or a point half the body height above
        /// the origin, converted to world space by subtracting the draw origin.
        /// </summary>
        public Vector2 GrappleFrom {
            get {
                var rh = ResolveMarker("Right Hand");
                return Position + (rh.GetValueOrDefault(new Vector2(0, Obstruction.Y * -0.5f))) - GetDrawOrigin(Animator.Frame);
            }
        }

        /// <summary>
        /// Fraction of the hook cooldown elapsed, clamped to 0..1. Example: 1 s after a launch with
        /// a 2 s cooldown gives 0.5.
        /// </summary>
        protected float SpecialAbilityCooldownStatus {
            get {
                return MathHelper.Clamp((float)((LocalTime.Seconds - LastHookTime) / (float)HookCooldown), 0f, 1f);
            }
        }

        /// <summary>
        /// Listeners receive the unspent experience from before the gain, so they can compute the
        /// difference.
        /// </summary>
        public void GainExperience (int amount) {
            var earlier = Game.PlayerState.UnspentExperience;

            Game.PlayerState.AddExperience(amount);
            EventBus.Broadcast(this, "ExperienceGained", earlier);
        }
    }
}
