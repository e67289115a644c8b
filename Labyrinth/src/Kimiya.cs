/*
 * A companion entity that follows the Aram player, stops at ledges and teleports between reunion
 * nodes. A teleport runs as two strategies driven by TeleportProgress, which goes from 0 to 2 over
 * two animation lengths. At 1 the entity moves to the stored target, and at 2 it resumes
 * following. Draw reads the same progress to flash the sprite toward white and back. Reunion node
 * names and the set of visited nodes are exposed as game-state string properties. Their setters
 * rebuild the references by looking up names in RuntimeLevel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LabyrinthModel;
using Squared.Game;
using Squared.Util;

namespace Labyrinth 
{
    public class Kimiya : ScriptedEntity<LevelEntity> 
    {
        public static Constant<float> ScaleFactor = 1;
        public static Constant<float> ObstructionWidth = 80;
        public static Constant<float> ObstructionHeight = 120;
        public static Constant<float> FollowDistance = 90;
        public static Constant<float> FollowVelocity = 5.5f;
        public static Constant<float> TeleportAnimationLength = 0.33f;
        public static Constant<float> MaxFallDistance = 24;

        protected Vector2 _TeleportTarget;

        /// <summary>
        /// Used as a set: each node ever reached is recorded, so SetReunionNode reacts to a node
        /// only once.
        /// </summary>
        protected Dictionary<LevelNode, bool> _PreviousReunionNodes = new Dictionary<LevelNode, bool>();

        /// <summary>
        /// LocalTime ticks at teleport start; null when not teleporting, which makes
        /// TeleportProgress 0.
        /// </summary>
        public long? TeleportingSince = null;

        public bool EnableTalk = true;
        public bool EnableAssist = false;

        public LevelNode CurrentReunionNode;

        public Kimiya (RuntimeLevel runtimeLevel) : base(runtimeLevel, null) {
            _Race = "Kimiya";
            SpriteName = "Kimiya";

            Standing = true;
            Layer = 194;
        }

        [IsGameState]
        protected string CurrentReunionNodeName {
            get {
                if (CurrentReunionNode != null)
                    return CurrentReunionNode.Name;
                else
                    return null;
            }
            // A name that does not resolve to a LevelNode leaves CurrentReunionNode unchanged.
            set {
                var lnode = RuntimeLevel[value] as LevelNode;

                if (lnode != null)
                    CurrentReunionNode = lnode;
            }
        }

        [IsGameState]
        protected string[] PreviousReunionNodeNames {
            get {
                return _PreviousReunionNodes.Keys.Select((node) => node.Name).ToArray();
            }
            set {
                // Names that do not resolve to a LevelNode are skipped, so the rebuilt set can be
                // smaller than the saved list.
                _PreviousReunionNodes.Clear();

                LevelNode lnode;
                foreach (var name in value) {
                    lnode = RuntimeLevel[name] as LevelNode;

                    if (lnode != null)
                        _PreviousReunionNodes[lnode] = true;
                }
            }
        }

        public float TeleportProgress {
            get {
                if (!TeleportingSince.HasValue)
                    return 0;

                var now = LocalTime.Ticks;
                // With an animation length of 0.33 s, 0.5 s after the start gives about 1.52. The
                // value is clamped to 0..2.
                var result = (float)TimeSpan.FromTicks(now - TeleportingSince.Value).TotalSeconds / TeleportAnimationLength;
                
                if (result < 0)
                    result = 0;
                else if (result > 2)
                    result = 2;
                
                return result;
            }
        }

        public override string Name {
            get {
                return "Kimiya";
            }
        }

        public override void Initialize () {
            base.Initialize();

            PlayAnimation("Stand");
            Animator.Update();

            UpdateBoundingBox();
            FollowAram();

            AllowSleep = false;
        }

        public override void Draw (DrawFlags flags) {
            Scale = ScaleFactor;

            var tp = TeleportProgress;

            // Second half: the doubled remainder keeps the additive white at 1 until progress 1.5,
            // then fades it to 0 by 2. Meanwhile the multiply color recovers from 0 to 1 between
            // progress 1 and 1.5.
            if (tp > 1) {
                tp -= 1;
                tp *= 2;

                var opacity = 1.0f - MathHelper.Clamp(tp - 1.0f, 0, 1);

                AddColor = new Color(opacity, opacity, opacity, opacity);

                var dim = MathHelper.Clamp(tp, 0, 1);

                MultiplyColor = new Color(dim, dim, dim, dim);
            } else if (tp > 0) {
                tp *= 2;

                var opacity = MathHelper.Clamp(tp, 0, 1);

                AddColor = new Color(opacity, opacity, opacity, opacity);

                var dim = 1.0f - MathHelper.Clamp(tp - 1.0f, 0, 1);

                MultiplyColor = new Color(dim, dim, dim, dim);
            } else {
                AddColor = Color.TransparentBlack;
                MultiplyColor = Color.White;
            }

            base.Draw(flags);
        }

        protected override void UpdateBoundingBox () {
            SetBoundingBox(4, 4, false);
        }

        public override void Update () {
            base.Update();
        }

        public override bool ShouldObstruct (ICollidable obj) {
            // Only colliders that are neither runtime entities nor fluids obstruct this entity.
            if (obj is RuntimeEntity)
                return false;
            if (obj is RuntimeFluid)
                return false;

            return true;
        }

        /// <summary>
        /// The move itself happens later, in Strategy_Teleport, once progress reaches 1.
        /// </summary>
        public void Teleport (Vector2 position) {
            EventBus.Broadcast(this, "BeginTeleport");

            TeleportingSince = LocalTime.Ticks;

            _TeleportTarget = position;
            SetStrategy("Strategy_Teleport");
            PlayAnimation("Stand");
        }

        protected void Strategy_Teleport () {
            // Velocity is zeroed every frame so the entity stays still while the teleport effect
            // plays.
            Velocity = Vector2.Zero;

            var tp = TeleportProgress;

            SpawnTeleportSparkles();

            if (tp >= 1) {
                Position = _TeleportTarget;
                // After the jump, the level is told the bounds changed, and recovery continues the
                // effect from progress 1 to 2.
                ApplyStandingY(Vector2.Zero, 128, 128);

                RuntimeLevel.ObjectBoundsChanged(this);

                SetStrategy("Strategy_TeleportRecovery");
            }
        }

        protected override Bounds GetBounds () {
            // Position is the bottom centre. With 80x120, x spans from -40 to +40 around it and y
            // from -120 up to 0.
            return new Bounds(Position - new Vector2(ObstructionWidth * 0.5f, ObstructionHeight), Position + new Vector2(ObstructionWidth * 0.5f, 0));
        }

        protected void SpawnTeleportSparkles () {
            var bounds = Bounds;

            // One extra sparkle is added on frames where FrameCycle(2) is true.
            var count = Game.RNG.Next(1, 2) + (Game.FrameCycle(2) ? 1 : 0);
            float firstAngle = 0, finalAngle = (float)(Math.PI * 2), span = finalAngle - firstAngle;
            var size = bounds.Size * 0.9f;
            var origin = bounds.Center;

            for (int i = 0; i < count; i++) {
                var angle = Game.RNG.NextFloat(0, span);
                // Each sparkle lands at 1% to 72.5% of 90% of the bounds size from the centre. It
                // moves back toward the centre, faster the farther out it starts.
                var dist = Game.RNG.NextFloat(0.01f, 0.725f);

                var hCos = (float)Math.Cos(angle);
                var hSin = (float)Math.Sin(angle);

                Game.SpawnSparkle(
                    new Vector2(origin.X + hCos * dist * size.X, origin.Y + hSin * dist * size.Y),
                    new Vector2(hCos * -(dist * 0.7f), hSin * -(dist * 0.7f))
                );
            }
        }

        protected void Strategy_TeleportRecovery () {
            Velocity = Vector2.Zero;

            var tp = TeleportProgress;

            SpawnTeleportSparkles();
            
            // Clearing TeleportingSince drops progress to 0, so Draw restores normal colors before
            // following resumes.
            if (tp >= 2) {
                TeleportingSince = null;
                FollowAram();
            }
        }

        protected void FollowAram () {
            BeginFollowing(RuntimeLevel.Players.Aram, FollowDistance, FollowVelocity);
        }

        protected override void Strategy_Follow () {
            var prevVelocity = Velocity;

            base.Strategy_Follow();

            var center = Position + Velocity;

            var collisionBounds = new Bounds(
                center - new Vector2(4, 4),
                center + new Vector2(4, 0)
            );

            // The probe is a small box at the next position. An unknown fall distance counts as
            // 999, so both no ground found and a drop over MaxFallDistance stop horizontal
            // movement.
            float? fallDistance = GetFallDistance(collisionBounds);

            if ((fallDistance ?? 999f) > MaxFallDistance)
                _Velocity.X = 0;

            var xs = Math.Sign(Velocity.X);
            var prevXs = Math.Sign(prevVelocity.X);

            // Transition animations play only on the frame where horizontal motion starts or
            // stops.
            if ((xs != 0) && (prevXs == 0)) {
                PlayAnimation("Stand to Walk");
            } else if ((xs == 0) && (prevXs != 0)) {
                PlayAnimation("Walk to Stand");
            }

            if (xs != 0)
                Facing = -xs;
        }

        public void Talk (Aram aram) {
            if (!EnableTalk)
                return;

            EventBus.Broadcast(this, "Talk");
        }

        /// <summary>
        /// The broadcast carries the player's current interaction target as its argument.
        /// </summary>
        public void RequestAssistance (Aram aram) {
            if (!EnableAssist)
                return;

            var target = aram.InteractionTarget;

            EventBus.Broadcast(this, "RequestAssistance", target);
        }

        public override Vector2 Obstruction {
            get {
                return new Vector2(ObstructionWidth, ObstructionHeight);
            }
        }

        public override bool Phasing {
            get {
                return true;
            }
        }

        public void SetReunionNode (LevelNode node) {
            if (node == CurrentReunionNode)
                return;

            // Both the current node and any node visited before are ignored, so each checkpoint
            // fires once.
            if (_PreviousReunionNodes.ContainsKey(node))
                return;

            // The "Checkpoint" event is broadcast with the Aram player as its source, not this
            // entity.
            EventBus.Broadcast(RuntimeLevel.Players.Aram, "Checkpoint", node);

            _PreviousReunionNodes.Add(node, true);
            CurrentReunionNode = node;

            var loc = node.Anchor;

            Teleport(loc);

            // Twelve sparkles burst within ±7 px of the anchor, each with a random velocity of up
            // to ±2 on each axis.
            for (var i = 0; i < 12; i++)
                Game.SpawnSparkle(
                    loc + new Vector2(Game.RNG.NextFloat(-7, 7), Game.RNG.NextFloat(-7, 7)), 
                    new Vector2(Game.RNG.NextFloat(-2, 2), Game.RNG.NextFloat(-2, 2))
                );
        }
    }
}
