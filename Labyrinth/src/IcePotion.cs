/*
 * A thrown potion whose impact adds a radial damage burst, without sparks, to the base spray,
 * tinted by two blue class colors that its static draw also uses.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Util;

namespace Labyrinth {
    public class IcePotion : ThrownPotion {
        public static Color[] Colors = new[] {
            new Color(0.25f, 0.6f, 0.95f, 1.00f),
            new Color(0.2f, 0.5f, 0.8f, 1.00f)
        };

        public CircularDamageEffect DamageEffect;

        public IcePotion (Kimiya kimiya, Vector2 initialPosition, Vector2 direction)
          : base(kimiya, initialPosition, direction) {
            // Compared with the fire potion: less total damage, a wide full-strength core of
            // radius 48 with a thin falloff band out to 58, and a curve that peaks at 0.1 and is
            // back to zero by 0.33.
            DamageEffect = new CircularDamageEffect {
                TotalDamage = 30,
                InnerMultiplier = 1.0f,
                OuterMultiplier = 0.0f,
                InnerRadius = 48,
                OuterRadius = 58,
                DamageCurve = new Curve<float> {
                    { 0, 0.0f, Interpolators<float>.Cubic },
                    { 0.1f, 1.0f, Interpolators<float>.Cubic },
                    { 0.33f, 0.0f, Interpolators<float>.Cubic }
                }
            };
            Color1 = Colors[0];
            Color2 = Colors[1];
        }

        public override void Impact(Vector2 previousPosition, Vector2 surfaceNormal) {
            base.Impact(previousPosition, surfaceNormal);

            DamageEffect.TriggerAt(RuntimeLevel, Position);
        }

        /// <summary>
        /// Draws an ice potion from a position and rotation alone, with no instance needed.
        /// </summary>
        public static void Draw(Game game, Vector2 position, float rotation) {
            Draw(game, position, rotation, Colors[0], Colors[1]);
        }
    }
}
