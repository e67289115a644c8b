/*
 * A projectile entity that flies under gravity with a speed cap, spins and trails spray, then
 * calls Impact and destroys itself when it hits something. UpdateMotion is shared by Update and
 * ComputeTrajectory, so a predicted path follows the same rule as a potion in flight. Subclasses
 * override Impact and set the two colors.
 */
using System;
using System.Collections.Generic;
using LabyrinthModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Util;

namespace Labyrinth {
    public class ThrownPotion : RuntimeEntity {
        /// <summary>
        /// Tunable motion and spray constants. Velocities are added to the position once per
        /// UpdateMotion call.
        /// </summary>
        public static Constant<float>   InitialVelocity = 16.0f;
        public static Constant<float>   TravelVelocity = 8.5f;
        public static Constant<float>   DecelerationRate = 0.33f;
        public static Constant<float>   GravitationRate = 0.275f;
        public static Constant<float>   InitialSpin = 0.075f;
        public static Constant<float>   SpinMultiplier = 0.991f;
        public static Constant<float>   SprayRadius = 40.0f;
        public static Constant<int>     SprayParticleCount = 128;
        public static Constant<float>   SprayMinOpacity = 0.33f;
        public static Constant<float>   SprayMaxOpacity = 0.75f;
        public static Constant<float>   SprayMinScale = 0.33f;
        public static Constant<float>   SprayMaxScale = 0.5f;
        public static Constant<float>   SprayFloatSpeed = 0.2f;

        public Kimiya Kimiya;
        public float  Rotation;
        public float  Spin;
        public Color  Color1 = Colors.White;
        public Color  Color2 = Colors.White;

        public ThrownPotion (Kimiya kimiya, Vector2 initialPosition, Vector2 direction)
          : base (kimiya.RuntimeLevel) {
            Kimiya   = kimiya;
            Position = initialPosition;
            // Launch speed is 16 along the normalized direction. Spin takes the sign of the
            // horizontal direction, so a purely vertical throw does not spin.
            Velocity = Vector2.Normalize(direction) * InitialVelocity;
            Rotation = Game.RNG.NextFloat(0, 32f);
            Spin     = InitialSpin * Math.Sign(direction.X);
        }

        public new Game Game {
            get {
                return base.Game;
            }
        }

        public virtual void Impact (Vector2 previousPosition, Vector2 surfaceNormal) {
            Game.SpawnPotionSpray(Position, Color1, Color2);
        }

        public override Vector2 ApplyMotion (Vector2 velocity) {
            return ApplyMotion(velocity, false);
        }

        public override void Update () {
            if (Game.Paused)
                return;

            PreUpdate();

            Vector2 surfaceNormal;
            var previousPosition = Position;
            // On a clear step, rotation advances, spin decays by a factor of 0.991, and one spray
            // particle is emitted against the direction of travel. On a hit, Impact runs before
            // Destroy.
            if (UpdateMotion(Kimiya, ref _Offset, ref _Velocity, out surfaceNormal)) {
                Rotation += Spin;
                Spin *= SpinMultiplier;
                Game.SpawnSpray(Position, Color.Lerp(Color1, Color2, (float)Game.RNG.NextDouble()), -Vector2.Normalize(Velocity), 1.0f);
            } else {
                Impact(previousPosition, surfaceNormal);
                Destroy();
            }

            // The position changed, so the cached bounds must be recomputed.
            _BoundsDirty = true;
        }

        public override void Draw (DrawFlags flags) {
            if (flags.Check(DrawFlags.Entities))
                Draw(Game, Position, Rotation, Color1, Color2);
        }

        public static void Draw (Game game, Vector2 position, float rotation, Color color1, Color color2) {
            // The shade depends only on elapsed time, so all potions of one kind drawn together
            // pulse in step.
            var primeColor = Color.Lerp(color1, color2, Arithmetic.Pulse((float)Time.Seconds / 2.0f, 0.0f, 1.0f));

            using (var batch = game.BeginBitmapBatch(true, 200, BlendModes.AlphaPremultiplied)) {
                batch.Add(new Labyrinth.Render.BitmapDrawCall(
                    game.Potion, position,
                    new Bounds(Vector2.Zero, Vector2.One), primeColor, Vector2.One,
                    new Vector2(0.5f, 0.5f), rotation
                ));
            }
        }

        /// <summary>
        /// Returns false when ResolveMotion reports a collision, leaving the position at the
        /// resolved point and the velocity at zero. Otherwise gravity adds 0.275 to Y, and any
        /// speed above 8.5 drops by 0.33 per step without going below 8.5, so (16,0) becomes about
        /// (15.67, 0.27). Once the speed reaches 8.5 it holds there while gravity bends the
        /// direction downward.
        /// </summary>
        internal static bool UpdateMotion (Kimiya kimiya, ref Vector2 position, ref Vector2 velocity, out Vector2 surfaceNormal) {
            var nextPosition = position + velocity;
            if (kimiya.Game.ResolveMotion(
                position,
                nextPosition,
                ref nextPosition,
                kimiya,
                out surfaceNormal
            )) {
                position = nextPosition;
                velocity = new Vector2(0f, 0f);
                return false;
            }

            position = nextPosition;

            velocity.Y += GravitationRate;

            var travel = velocity.Length();

            if (travel > TravelVelocity) {
                travel = Math.Max(TravelVelocity, travel - DecelerationRate);
            }

            velocity = (Vector2.Normalize(velocity) * travel);

            return true;
        }

        /// <summary>
        /// Yields up to 200 predicted positions, starting with the start point; the collision point
        /// itself is not yielded. The direction is scaled as given, so a unit vector launches at
        /// speed 16.
        /// </summary>
        internal static IEnumerable<Vector2> ComputeTrajectory (Kimiya kimiya, Vector2 startPosition, Vector2 direction) {
            var position = startPosition;
            var velocity = direction * InitialVelocity;
            Vector2 temp;

            for (int i = 0; i < 200; i++) {
                yield return position;
                if (!UpdateMotion(kimiya, ref position, ref velocity, out temp))
                    break;

                if (velocity.LengthSquared() <= 0)
                    break;
            }
        }
    }
}
