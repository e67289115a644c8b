/*
 * Moves a grappling hook out from the player, sticks it to what it hits, pulls it back when the
 * line grows too long, and draws it with a chain of link sprites. Update advances the hook by
 * Velocity and uses the game's motion resolution to detect a hit. On a hit it records the anchor
 * offset of the hit object and notifies Aram, and afterwards the hook follows that anchor.
 * ComputeVelocity works in polar coordinates around the hook, through HookPosition, turning the
 * player's velocity into swinging and changes in rope length.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Squared.Game;
using Squared.Util;
using Labyrinth.Render;
using System;
using System.Linq;

namespace Labyrinth {
    /// <summary>
    /// Retracting and Stopped form the state. The hook extends while both are false and sticks once
    /// Stopped. Once both are true, retraction has ended and Draw hides it.
    /// </summary>
    public class GrapplingHook: IGameComponent, Microsoft.Xna.Framework.IUpdateable, IDrawable {
        public Aram Aram;
        public Vector2 Position;
        public Vector2 Velocity;
        public bool Retracting;
        public bool Stopped;
        public ICollidable AttachedTo;
        public Vector2 AttachedPosition;

        public GrapplingHook (Aram aram, Vector2 initialPosition, Vector2 direction) {
            Aram = aram;
            Position = initialPosition;
            // Velocity is fixed at creation and also sets the sprite's rotation.
            Velocity = direction * (float)ExtendSpeed;
        }

        public static Constant<float> ExtendSpeed = 7.5f;
        public static Constant<float> RetractSpeed = 18.0f;
        public static Constant<float> MinimumDistance = 50.0f;
        public static Constant<float> MaximumDistance = 325.0f;

        public void Initialize () {
        }

        public bool Enabled {
            get {
                return true;
            }
        }

        public event EventHandler EnabledChanged;

        public void Update (GameTime gameTime) {
            if (Aram.Game.Paused) {
                return;
            }

            // A stopped hook moves only with the object it is attached to, and the length check
            // below is skipped.
            if (Stopped) {
                if (AttachedTo != null)
                    Position = AttachedPosition + AttachedTo.Anchor;
                return;
            }

            var remaining = Aram.GrappleFrom - Position;
            // Beyond 325 units from the grapple point, the hook switches to retracting.
            bool remainingTooFar = remaining.Length() > MaximumDistance;

            if (remainingTooFar) {
                Retracting = true;
                Stopped = false;
            }

            if (Retracting) {
                var motion = Vector2.Normalize(remaining) * (float)RetractSpeed;
                // Moves 18 units per update toward the grapple point and stops once less than one
                // step remains, without landing exactly on it.
                if (remaining.Length() > motion.Length()) {
                    Position += motion;
                } else {
                    Stopped = true;
                }
            } else {
                var trialPosition = Position + Velocity;
                Vector2 newPosition = trialPosition;
                Vector2 surfaceNormal;
                // Reports whether the trial step hits something and puts the resolved point in
                // newPosition.
                var collided = Aram.Game.ResolveMotion(Position, trialPosition, ref newPosition, Aram, out surfaceNormal);

                if (collided) {
                    // Finds the hit object along the same segment. Its anchor offset lets later
                    // updates keep the hook attached as that object moves.
                    Aram.Game.FindObstruction(Position, trialPosition, ref AttachedTo, Aram);

                    if (AttachedTo != null) {
                        AttachedPosition = Position - AttachedTo.Anchor;
                    }

                    Stopped = true;
                    Aram.HookAttached();
                    Aram.Game.SpawnSparks(Position);
                }
                Position = newPosition;
            }
        }

        public int UpdateOrder {
            get {
                return 0;
            }
        }

        public event EventHandler UpdateOrderChanged;

        public void Draw (GameTime gameTime) {
            if (Retracting && Stopped) {
                return;
            }

            var origin = Aram.GrappleFrom;
            var xy = Position;
            // The sprite angle is the flight direction plus a quarter turn.
            float rotation = (float)Math.Atan2(Velocity.Y, Velocity.X) + (float)(Math.PI / 2);

            const float linkSize = 9.0f;
            // The chain ends 4.5 units short of the hook's centre, back along its direction of
            // travel.
            var hookHead = xy + Vector2.Normalize(Velocity) * -(linkSize * 0.5f);

            using (var bb = Aram.Game.BeginBitmapBatch(true, 200, BlendModes.AlphaPremultiplied)) {
                DrawChain(bb, Aram.Game.ChainLink, origin, hookHead, Colors.White);

                bb.Add(new BitmapDrawCall(
                    Aram.Game.Hook, xy, new Bounds(Vector2.Zero, Vector2.One),
                    Colors.White, new Vector2(0.75f, 0.75f), new Vector2(0.5f, 0.5f), rotation
                ));
            }
        }

        public static void DrawChain (
            BitmapBatch bitmapBatch, Texture2D texture, Vector2 start, Vector2 end, Color color
        ) {
            float length = (end - start).Length();
            var normalized = Vector2.Normalize(end - start);
            float rotation = (float)Math.Atan2(normalized.Y, normalized.X) + (float)(Math.PI / 2);
            const float linkSize = 7.5f;

            var dc = new BitmapDrawCall(
                texture, Vector2.Zero, new Bounds(Vector2.Zero, Vector2.One),
                color, new Vector2(0.85f, 0.85f), new Vector2(0.5f, 0.5f), rotation
            );
            // Places links from the end back toward the start every 7.5 units, so one always sits
            // at the end. A 20-unit chain gets links at 20, 12.5 and 5.
            for (float p = length; p >= 0f; p -= linkSize) {
                dc.Position = start + normalized * p;
                bitmapBatch.Add(dc);
            }
        }

        public int DrawOrder {
            get {
                return 0;
            }
        }

        public event EventHandler DrawOrderChanged;

        public bool Visible {
            get {
                return true;
            }
        }

        public event EventHandler VisibleChanged;

        public float ComputeRotationScale (float distance) {
            // The scale is inversely proportional to distance: 1.0 at 325 and 1.4 at 162.5. From
            // about 108 down to 0 it is capped at 1.8, including the infinite value that a zero
            // distance produces.
            var result = .6f + ((1f / (distance / (float)MaximumDistance)) * 0.4f);
            if (result > 1.8f)
                result = 1.8f;

            return result;
        }

        /// <summary>
        /// Computes the velocity the player should have when attached to this hook.
        /// </summary>
        public Vector2 ComputeVelocity (
            Vector2 playerPosition, Vector2 playerVelocity, bool detaching, 
            ref bool obstructedX, ref bool obstructedY
        ) {
            // The hook is the centre, so Rotation is the player's angle around it and Distance is
            // the rope length.
            var hp = HookPosition.FromXY(Position, playerPosition);
            var rotationScale = ComputeRotationScale(hp.Distance);

            // While detaching, the swing factor is capped at 1.5.
            if (detaching && (rotationScale > 1.5f))
                rotationScale = 1.5f;

            // For a 162.5-unit rope this gives 1.4 × 0.013 = 0.0182, so a horizontal speed of 5
            // turns the player about 0.091 radians.
            rotationScale *= 0.013f;

            hp.Rotation -= playerVelocity.X * rotationScale;
            // Vertical velocity changes the rope length only to the extent that horizontal input
            // allows. With no left or right input all of it applies, and once Left + Right reaches
            // magnitude 1 none does. Lengthening is scaled by 1.2 and shortening by 0.65.
            var distanceDelta = playerVelocity.Y * Math.Max(1.0f - Math.Abs(Aram.Game.InputControls.Left.Value + Aram.Game.InputControls.Right.Value), 0);
            if (distanceDelta > 0) {
                hp.Distance += distanceDelta * 1.2f;
            } else {
                hp.Distance += distanceDelta * 0.65f;
            }

            // With screen y growing downward, angles from π/40 to π − π/40 keep the player below
            // the hook. Angles outside that range are clamped and flag horizontal obstruction.
            // This includes negative angles, where the player is above the hook, which become
            // π/40.
            const float angularClamp = (float)(Math.PI / 40f);
            if (hp.Rotation > (Math.PI - angularClamp)) {
                hp.Rotation = (float)Math.PI - angularClamp;
                obstructedX = true;
            } else if (hp.Rotation < angularClamp) {
                hp.Rotation = angularClamp;
                obstructedX = true;
            }

            // Holds the rope between 10 and 325 units, and reaching either limit flags vertical
            // obstruction. Both flags are only set here, never cleared, so callers must reset
            // them.
            if (hp.Distance > MaximumDistance) {
                hp.Distance = (float)MaximumDistance;
                obstructedY = true;
            } else if (hp.Distance < 10f) {
                hp.Distance = 10f;
                obstructedY = true;
            }
            
            var newXy = hp.ToXY();
            // Returns the displacement that puts the player on the new polar position in one step.
            return newXy - playerPosition;
        }
    }

    /// <summary>
    /// Polar position around Center, with Rotation in radians from the positive x axis. ToXY
    /// inverts FromXY.
    /// </summary>
    public struct HookPosition {
        public Vector2 Center;
        public float Rotation;
        public float Distance;

        public static HookPosition FromXY (Vector2 center, Vector2 xy) {
            var result = new HookPosition {
                Center = center
            };
            result.Rotation = (float)Math.Atan2(xy.Y - center.Y, xy.X - center.X);
            result.Distance = (xy - center).Length();
            return result;
        }

        public Vector2 ToXY () {
            return new Vector2(
                Center.X + (float)Math.Cos(Rotation) * Distance,
                Center.Y + (float)Math.Sin(Rotation) * Distance
            );
        }
    }
}
