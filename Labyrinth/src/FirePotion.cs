/*
 * A thrown potion that, on hitting a surface, adds sparks and a radial damage burst to the base
 * spray, tinted by two class colors that both the instance and the static preview draw use.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Util;

namespace Labyrinth {
    public class FirePotion : ThrownPotion {
        public static Color[]             Colors = new[] {
            new Color(0.9f, 0.4f, 0.2f, 1),
            new Color(0.825f, 0.225f, 0.125f, 1)
        };

        public CircularDamageEffect DamageEffect;

        public FirePotion (Kimiya kimiya, Vector2 initialPosition, Vector2 direction)
          : base (kimiya, initialPosition, direction) {
            // Full damage multiplier applies inside radius 16 and falls to zero by radius 64. The
            // curve starts at 0.25, peaks at 1 at key 0.25 and drops to 0 at key 0.75, with cubic
            // easing between keys.
            DamageEffect = new CircularDamageEffect {
                TotalDamage = 40,
                InnerMultiplier = 1.0f,
                OuterMultiplier = 0.0f,
                InnerRadius = 16,
                OuterRadius = 64,
                DamageCurve = new Curve<float> {
                    { 0.00f, 0.25f, Interpolators<float>.Cubic },
                    { 0.25f, 1.0f , Interpolators<float>.Cubic },
                    { 0.75f, 0.0f , Interpolators<float>.Cubic }
                }
            };

            Color1 = Colors[0];
            Color2 = Colors[1];
        }

        public override void Impact (Vector2 previousPosition, Vector2 surfaceNormal) {
            base.Impact(previousPosition, surfaceNormal);

            // Sparks and damage follow the base spray, all placed at the impact position.
            Game.SpawnSparks(Position);
            DamageEffect.TriggerAt(RuntimeLevel, Position);
        }

        public static void Draw (Game game, Vector2 position, float rotation) {
            Draw(game, position, rotation, Colors[0], Colors[1]);
        }
    }
}
