/*
 * Base for sprite entities driven by per-frame strategy methods looked up by name, with attacks
 * played as animations, a health pool, flinching and attack chains. Each Update runs the active
 * strategy, re-running while the handler switches to a different one, then refreshes the attack
 * ray, health pool and attack chain. It then moves by velocity plus inertia, scaled by the active
 * material and local time scale. Being chained freezes motion and slows local time until EndChain
 * from the same chain restores it. Entities also keep expiring memories of other entities and can
 * query nearby level entities by bounds.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Game.Animation;
using Squared.Task;
using Squared.Util;
using LabyrinthModel;

namespace Labyrinth {
    /// <summary>
    /// T is the level definition kept in LevelEntity, whose anchor GetLevelAnchor returns.
    /// </summary>
    public abstract class ScriptedEntity<T> : SpriteEntity, IHasHealth, IChainable
        where T : LevelEntity {

        /// <summary>
        /// An entry is live while Expires, in LocalTime ticks, is not below the current tick. Type
        /// tags the memory for lookup.
        /// </summary>
        protected struct Memory {
            public readonly long Expires;
            public readonly string Type;

            public Memory (long expires, string type) {
                Expires = expires;
                Type = type;
            }
        }

        /// <summary>
        /// Held in ActiveAttack from PerformAttack until OnAttackEnd. Each frame, Update spans the
        /// attack ray between Marker1 and Marker2 with RayThickness.
        /// </summary>
        protected struct AttackInfo {
            public string Animation;
            public string Marker1;
            public string Marker2;
            public float RayThickness;
            public float Damage;
            public float ChainDuration;
        }

        /// <summary>
        /// Ends is an absolute tick, or null for a strategy with no time limit.
        /// </summary>
        protected struct StrategyInfo {
            public string Name;
            public Action BeginHandler;
            public Action Handler;
            public Action EndHandler;
            public long Started;
            public long? Ends;
        }

        protected MethodCache<Action> _StrategyCache;
        public Inertia Inertia;
        public AttackChain AttackChain;
        public Flinch Flinch;
        public HealthPool HealthPool;
        protected AttackInfo? ActiveAttack = null;
        protected StrategyInfo? ActiveStrategy = null;
        /// <summary>
        /// Handle of the gravity force in Inertia, passed by ref to RemoveForce.
        /// </summary>
        protected long _GravityID = 0;

        public AttackChain ChainLock;
        public float ChainInjuryAccumulator { get; set; }

        protected List<RuntimeEntity> _Targets = new List<RuntimeEntity>();
        protected List<ScriptedEntity<T>> _NearbySiblings = new List<ScriptedEntity<T>>();
        /// <summary>
        /// The reference comparer keys memories by object identity.
        /// </summary>
        protected Dictionary<RuntimeEntity, Memory> _RememberedEntities = new Dictionary<RuntimeEntity, Memory>(new Squared.Game.ReferenceComparer<RuntimeEntity>());

        protected IHasAnchor _FollowTarget;
        protected float _FollowDistance;
        protected float _FollowVelocity;
        protected bool _FollowCanFall;

        protected bool Standing, ObstructedX, ObstructedY;

        public abstract Vector2 Obstruction { get; }

        public T LevelEntity;

        public ScriptedEntity (RuntimeLevel runtimeLevel, T levelEntity)
            : base(runtimeLevel) {
            LevelEntity = levelEntity;
            Inertia = new Inertia(this, LocalTime);
            AttackChain = new AttackChain(this, LocalTime);

            // Strategy handlers are looked up by name with an empty parameter type list.
            _StrategyCache = new MethodCache<Action>(this, Type.EmptyTypes);
        }

        /// <summary>
        /// CreateHealthPool and CreateFlinch each link the flinch into the pool when the other
        /// already exists, so they can be called in either order.
        /// </summary>
        protected void CreateHealthPool () {
            HealthPool = new HealthPool(this, LocalTime) {
                OnDeath = Die
            };
            if (Flinch != null)
                HealthPool.Flinch = Flinch;
        }

        protected void CreateFlinch () {
            Flinch = new Flinch(this, Inertia);
            if (HealthPool != null)
                HealthPool.Flinch = Flinch;
        }

        /// <summary>
        /// Sizes the bounding box and notifies the level before the first Update, so spatial
        /// queries can find the entity right away.
        /// </summary>
        public override void Initialize () {
            base.Initialize();
            Animator.Update();
            UpdateBoundingBox();
            RuntimeLevel.ObjectBoundsChanged(this);
            PostUpdate(Obstruction.X);
        }

        protected void SetStrategy (string handler) {
            SetStrategy(null, handler, null, null);
        }

        /// <summary>
        /// Naming the strategy already active returns at once, so begin and end handlers do not
        /// rerun. Otherwise the new strategy is stored first, then the old EndHandler runs, then
        /// the new BeginHandler runs. A null handler clears the strategy. Duration is relative: 500
        /// at tick 1000 gives Ends 1500.
        /// </summary>
        protected void SetStrategy (string beginHandler, string handler, string endHandler, long? duration) {
            var oldStrategy = ActiveStrategy;

            if (oldStrategy.HasValue && oldStrategy.Value.Name == handler)
                return;

            if (handler != null)
                ActiveStrategy = new StrategyInfo {
                    Name = handler,
                    Handler = _StrategyCache.Get(handler, true),
                    BeginHandler = _StrategyCache.Get(beginHandler, false),
                    EndHandler = _StrategyCache.Get(endHandler, false),
                    Started = LocalTime.Ticks,
                    Ends = (duration == null) ? default(Nullable<long>) : LocalTime.Ticks + duration.Value
                };
            else
                ActiveStrategy = default(StrategyInfo?);

            if (oldStrategy.HasValue && (oldStrategy.Value.EndHandler != null))
                oldStrategy.Value.EndHandler();

            if (ActiveStrategy.HasValue && (ActiveStrategy.Value.BeginHandler != null))
                ActiveStrategy.Value.BeginHandler();
        }

        protected virtual void Strategy_Follow () {
            Strategy_Follow(_FollowDistance, _FollowDistance, _FollowVelocity);
        }

        /// <summary>
        /// Hysteresis keeps movement from toggling at the edge. With threshold 64 and velocity 4,
        /// an entity already moving toward the target keeps going until it is within 60. A stopped
        /// one starts only when the target is 68 or more away. Any vertical gap of yThreshold or
        /// more stops horizontal movement.
        /// </summary>
        protected void Strategy_Follow (float xThreshold, float yThreshold, float velocity) {
            float fallDistance = _FollowTarget.Anchor.Y - Position.Y;
            float xDistance = _FollowTarget.Anchor.X - Position.X;

            float oldVelocity = _Velocity.X;
            float newVelocity = velocity * Math.Sign(xDistance);

            // Hysteresis
            if (oldVelocity == newVelocity) {
                xThreshold -= velocity;
            } else {
                xThreshold += velocity;
            }

            if (Math.Abs(fallDistance) >= yThreshold) {
                _Velocity.X = 0;
            } else if (Math.Abs(xDistance) >= xThreshold) {
                _Velocity.X = newVelocity;
            } else {
                _Velocity.X = 0;
            }

            // Stops when blocked sideways while still pushing in the same nonzero direction as the
            // previous frame.
            if (ObstructedX && (Math.Sign(newVelocity) == Math.Sign(oldVelocity)) && (Math.Sign(newVelocity) != 0))
                _Velocity.X = 0;
        }

        /// <summary>
        /// Parameters live in fields because strategy handlers take none. If already following,
        /// SetStrategy returns early, but the new target and values still take effect.
        /// </summary>
        protected void BeginFollowing (IHasAnchor target, float followDistance, float followVelocity) {
            _FollowTarget = target;
            _FollowDistance = followDistance;
            _FollowVelocity = followVelocity;

            SetStrategy("Strategy_Follow");
        }

        protected override Vector2 GetLevelAnchor () {
            if (LevelEntity != null)
                return LevelEntity.Anchor;

            return Vector2.Zero;
        }

        /// <summary>
        /// Requires HealthPool to have been created.
        /// </summary>
        public float Health {
            get {
                return HealthPool.Health;
            }
        }

        public bool Attacking {
            get {
                return ActiveAttack != null;
            }
        }

        public virtual bool Vulnerable {
            get {
                return HealthPool != null;
            }
        }

        public virtual bool Chainable {
            get {
                return (HealthPool != null) && !Attacking;
            }
        }

        protected virtual float GetChainedTimeScale () {
            return 0.5f;
        }

        /// <summary>
        /// Returns false with no change when the entity is not vulnerable or not chainable.
        /// Otherwise it records the locking chain, slows local time (0.5 by default) and ends this
        /// entity's own active chain.
        /// </summary>
        public bool BeginChain (AttackChain source) {
            if (!Vulnerable)
                return false;

            if (!Chainable)
                return false;

            ChainLock = source;
            LocalTime.TimeScale = GetChainedTimeScale();

            if (AttackChain.IsActive)
                AttackChain.End();

            return true;
        }

        /// <summary>
        /// Only the chain that took the lock can release it. Release restores the time scale to 1
        /// and clears the tint.
        /// </summary>
        public bool EndChain (AttackChain source) {
            if (this.ChainLock != source)
                return false;

            this.ChainLock = null;
            LocalTime.TimeScale = 1;
            AddColor = Color.TransparentBlack;
            return true;
        }

        /// <summary>
        /// The search box is the entity's bounds shifted by Facing times forwardDistance; facing -1
        /// with distance 32 moves it 32 left. The returned list is shared and cleared on the next
        /// call.
        /// </summary>
        public List<RuntimeEntity> FindTargets (float forwardDistance) {
            _Targets.Clear();

            var forward = new Vector2(Facing * forwardDistance, 0);
            var searchBounds = Bounds.Translate(forward);

            using (var e = RuntimeLevel.Entities.GetItemsFromBounds(searchBounds)) {
                while (e.MoveNext()) {
                    var item = e.Current.Item;
                    if (item == this)
                        continue;

                    var entityBounds = e.Current.Bounds;
                    if (!entityBounds.Intersects(searchBounds))
                        continue;

                    if (!ShouldAttackHit(item))
                        continue;

                    var vuln = item as IHasHealth;
                    if (vuln == null)
                        continue;

                    _Targets.Add(item);
                }
            }

            return _Targets;
        }

        /// <summary>
        /// Keeps entities of type U whose centers lie within searchRadius, whose bounds meet the
        /// expanded box, and that pass the predicate if one is given. The returned list is shared
        /// and cleared on the next call.
        /// </summary>
        public List<ScriptedEntity<T>> FindNearbySiblings<U> (float searchRadius, Func<U, bool> predicate)
            where U : ScriptedEntity<T> {

            _NearbySiblings.Clear();

            var myBounds = this.Bounds;
            var myCenter = myBounds.Center;
            var searchBounds = myBounds.Expand(searchRadius, searchRadius);
            var searchRadiusSquared = searchRadius * searchRadius;

            using (var e = RuntimeLevel.Entities.GetItemsFromBounds(searchBounds)) {
                while (e.MoveNext()) {
                    var item = e.Current.Item;
                    if (item == this)
                        continue;

                    var sibling = e.Current.Item as U;
                    if (sibling == null)
                        continue;

                    var siblingBounds = e.Current.Bounds;

                    var distance = (siblingBounds.Center - myCenter).LengthSquared();
                    if (distance > searchRadiusSquared)
                        continue;

                    if (!siblingBounds.Intersects(searchBounds))
                        continue;

                    if ((predicate != null) && !predicate(sibling))
                        continue;

                    _NearbySiblings.Add(sibling);
                }
            }

            return _NearbySiblings;
        }

        protected bool WillBeObstructed {
            get {
                var obstruction = FindObstructionAt(this.Position + this.Velocity, true);
                return obstruction != null;
            }
        }

        /// <summary>
        /// Gives the standing Y minus the current Y, or null when no standing point is found.
        /// </summary>
        protected float? GetFallDistance (Bounds bounds) {
            float? standingY = ComputeStandingY(ref bounds);
            if (standingY != null)
                return standingY - Position.Y;
            else
                return null;
        }

        public override void Update () {
            if (Game.Paused)
                return;

            PreUpdate();

            var now = LocalTime.Ticks;

            Action action;
            // Runs the handler, then loops only if it switched to a different handler, so a change
            // made during a frame takes effect in that same frame.
            while (ActiveStrategy != null) {
                action = ActiveStrategy.Value.Handler;
                action();

                // Expiry is checked against the tick taken before the handlers ran.
                if ((ActiveStrategy.Value.Ends ?? long.MaxValue) < now)
                    SetStrategy(null);

                if (ActiveStrategy == null)
                    break;

                if (ActiveStrategy.Value.Handler == action)
                    break;
            }

            if (ActiveAttack != null) {
                SetAttackRay(
                    ActiveAttack.Value.Marker1, ActiveAttack.Value.Marker2,
                    ActiveAttack.Value.RayThickness
                );
            } else {
                ClearAttackShape();
            }

            if (HealthPool != null)
                HealthPool.Update();

            AttackChain.Update();

            UpdateBoundingBox();

            var material = ActiveMaterial;
            var maximumVelocity = material.MaximumHorizontalVelocity;
            var resistance = material.FluidFriction;
            var motion = Vector2.Zero;

            // With inertia (1,0), maximum 4, friction 0.5, velocity (2,0) and time scale 0.5: (2 +
            // 1*4*0.5) * 0.5 gives (2,0).
            motion = (Velocity + Inertia.Velocity * maximumVelocity * resistance) * LocalTime.TimeScale;

            // Cleared before ApplyMotion sets them through the ref parameters.
            ObstructedX = ObstructedY = false;

            ApplyMotion(motion, Standing, ref ObstructedX, ref ObstructedY);

            RuntimeLevel.ObjectBoundsChanged(this);

            base.Update();

            PostUpdate(Obstruction.X);
        }

        protected virtual void UpdateBoundingBox () {
            SetBoundingBox(Obstruction.X, Obstruction.Y, false);
        }

        protected virtual void OnAttackBegin () {
        }

        protected virtual void OnAttackEnd () {
            ActiveAttack = null;
            ClearAttackShape();
        }

        /// <summary>
        /// ActiveAttack is checked again after the broadcast and after Injure, so later steps never
        /// read an attack that has been cleared.
        /// </summary>
        protected override void OnAttackHitEntity (RuntimeEntity entity, Bounds impactArea) {
            base.OnAttackHitEntity(entity, impactArea);

            if (ActiveAttack == null)
                return;

            EventBus.Broadcast(this, "AttackHitEntity", new AttackImpactInfo {
                Anchor = impactArea.Center,
                TriggerContext = ActiveAttack.Value.Animation
            });

            if (ActiveAttack == null)
                return;

            if (AttackChain.Injure(entity, ActiveAttack.Value.Damage, ActiveAttack.Value.ChainDuration)) {
                if (ActiveAttack == null)
                    return;

                OnAttackInjureEntity(entity, impactArea, ActiveAttack.Value.Damage);
            }
        }

        protected virtual void OnAttackInjureEntity (RuntimeEntity entity, Bounds impactArea, float damage) {
        }

        public override void Draw (DrawFlags flags) {
            base.Draw(flags);
        }

        /// <summary>
        /// No motion while locked in another's chain, while this entity's own chain is active, or
        /// once dead.
        /// </summary>
        public override Vector2 ApplyMotion (Vector2 velocity, bool standing) {
            if (ChainLock != null)
                return Vector2.Zero;

            if (AttackChain.IsActive)
                return Vector2.Zero;

            if (Dead)
                return Vector2.Zero;

            return base.ApplyMotion(velocity, standing);
        }

        /// <summary>
        /// Clearing the hit list lets entities struck by a previous attack be hit again. The
        /// animation is played with _Animation_Attack named as its wrapper.
        /// </summary>
        protected void PerformAttack (string animation, string marker1, string marker2, float rayThickness, float damage, float chainDuration) {
            _AttackHitList.Clear();

            ActiveAttack = new AttackInfo {
                Animation = animation,
                Marker1 = marker1,
                Marker2 = marker2,
                Damage = damage,
                ChainDuration = chainDuration,
                RayThickness = rayThickness
            };

            PlayAnimation(animation, "_Animation_Attack");
            OnAttackBegin();
        }

        /// <summary>
        /// Disposing this enumerator, whether the animation finished or was cut short, disposes the
        /// inner one and the Finally.Do handle that calls OnAttackEnd.
        /// </summary>
        protected IEnumerator<AnimCmd> _Animation_Attack (IEnumerator<AnimCmd> inner) {
            using (Finally.Do(() => OnAttackEnd()))
            using (inner)
            while (inner.MoveNext()) {
                yield return inner.Current;
            }
        }

        /// <summary>
        /// Broadcasts before marking dead, ends any attack in progress, then calls OnDeath, which
        /// destroys the entity by default.
        /// </summary>
        protected virtual void Die (IHasAnchor source) {
            EventBus.Broadcast(this, "KilledBy", source);
            Dead = true;

            if (ActiveAttack != null)
                OnAttackEnd();

            OnDeath(source);
        }

        protected virtual void OnDeath (IHasAnchor source) {
            Destroy();
        }

        /// <summary>
        /// Returns true only when the damage was passed to the health pool.
        /// </summary>
        public virtual bool Injure (IHasAnchor source, float damage) {
            if (!Vulnerable)
                return false;

            if (HealthPool == null)
                return false;

            HealthPool.Injure(source, damage);
            return true;
        }

        /// <summary>
        /// Overwrites any earlier memory of the same entity.
        /// </summary>
        protected void Remember (RuntimeEntity entity, long duration, string memoryType) {
            var now = LocalTime.Ticks;
            _RememberedEntities[entity] = new Memory(now + duration, memoryType);
        }

        /// <summary>
        /// Returns the first unexpired memory of that type in dictionary order. Expired entries are
        /// skipped here but not removed.
        /// </summary>
        protected bool TryGetMemory (string memoryType, out RuntimeEntity entity) {
            var now = LocalTime.Ticks;

            foreach (var kvp in _RememberedEntities) {
                if (kvp.Value.Expires < now)
                    continue;
                if (kvp.Value.Type != memoryType)
                    continue;

                entity = kvp.Key;
                return true;
            }

            entity = null;
            return false;
        }

        /// <summary>
        /// An expired entry is removed when it is looked up.
        /// </summary>
        protected bool TryGetMemory (RuntimeEntity entity, out Memory memory) {
            var now = LocalTime.Ticks;

            if (!_RememberedEntities.TryGetValue(entity, out memory))
                return false;

            if (memory.Expires < now) {
                _RememberedEntities.Remove(entity);
                return false;
            }

            return true;
        }

        protected bool DoIRemember (RuntimeEntity entity) {
            Memory m;
            return TryGetMemory(entity, out m);
        }

        /// <summary>
        /// A zero or negative amount removes gravity. If the current force's Y is already at least
        /// the amount, nothing changes. A stronger amount replaces the force.
        /// </summary>
        protected void SetGravity (float amount) {
            if (amount <= 0) {
                Inertia.RemoveForce(ref _GravityID);
                return;
            }

            if (Inertia[_GravityID].Y >= amount)
                return;

            Inertia.RemoveForce(ref _GravityID);
            _GravityID = Inertia.ApplyForce(new Vector2(0, amount), 0.4f);
        }
    }
}
