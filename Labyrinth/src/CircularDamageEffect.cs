/*
 * Implements a timed area-of-effect damage pulse. TriggerAt sums the damage curve once if needed,
 * then adds an Instance entity to the level, stamped with the level's current time. Each Update of
 * the Instance applies damage in fixed 1/60 s ticks. Each tick's share of TotalDamage is weighted
 * by the curve sample, and each hit is scaled by a falloff from the inner multiplier to the outer
 * one. FindHits supplies the targets and measures the distance to each entity's nearest collision
 * edge. The Instance destroys itself once its ticks pass the curve's end, and Draw can show its
 * rings and hits for debugging.
 */
namespace Labyrinth {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Squared.Game;
    using Labyrinth.Render;

    public class CircularDamageEffect {
        /// <summary>
        /// Distance is from the effect centre to the nearest point on any of the entity's collision
        /// polygons, or zero when the centre lies inside one.
        /// </summary>
        public struct HitInfo {
            public RuntimeEntity Entity;
            public float Distance;
        }

        public class Instance : RuntimeEntity {
            public RuntimeLevel Level;
            public CircularDamageEffect Effect;
            public float            StartTime;
            /// <summary>
            /// Time of the next tick still to apply, relative to StartTime; it starts at 0 and
            /// grows by 1/60 each tick.
            /// </summary>
            internal float          CurrentTime;

            public Instance (CircularDamageEffect effect, RuntimeLevel level, Vector2 position, float startTime)
                : base (level) {

                Effect = effect;
                Position = position;
                StartTime = startTime;
            }

            public override void Update () {
                var currentRelativeTime = (float)(LocalTime.Seconds - StartTime);
                // Rounds down to the last whole 1/60 s step; for example 0.06 s gives floor(3.6) =
                // 3, so ticks up to 3/60 s are due.
                var currentMaxTime = (float)Math.Floor(currentRelativeTime * 60f) / 60f;

                // Catches up on every tick since the last update, so a long frame applies several
                // ticks instead of skipping damage.
                while (CurrentTime <= currentMaxTime) {
                    var increment = Effect.DamageCurve[CurrentTime];
                    // Summed over the same ticks that Initialize sampled, these shares add back up
                    // to TotalDamage; with TotalDamage 100, CurveSum 20 and a sample of 2, this
                    // tick deals 10.
                    var tickDamage = Effect.TotalDamage / Effect.CurveSum * increment;

                    foreach (var hit in FindHits()) {
                        // Falloff is 0 at or inside InnerRadius and 1 at or beyond OuterRadius;
                        // with radii 10 and 30, a hit at distance 20 gets 0.5, halfway between the
                        // two multipliers.
                        var cutoff = MathHelper.Clamp((hit.Distance - Effect.InnerRadius) / (Effect.OuterRadius - Effect.InnerRadius), 0, 1);
                        var damage = tickDamage * MathHelper.Lerp(Effect.InnerMultiplier, Effect.OuterMultiplier, cutoff);
                        var hasHealth = hit.Entity as IHasHealth;
                        // Entities without IHasHealth are found but take no damage.
                        if (hasHealth != null)
                            hasHealth.Injure(this, damage);
                    }

                    CurrentTime += 1f / 60f;
                }

                // The last tick is applied before this check, so the curve's end time is included.
                if (CurrentTime > Effect.DamageCurve.End)
                    Destroy();
            }

            public override Vector2 ApplyMotion (Vector2 velocity) {
                return ApplyMotion(velocity, false);
            }

            /// <summary>
            /// Lazily yields entities near the centre; the using block disposes the spatial
            /// iterator when enumeration ends or is abandoned.
            /// </summary>
            internal IEnumerable<HitInfo> FindHits () {
                var bounds = new Bounds(
                    new Vector2(Position.X - Effect.OuterRadius, Position.Y - Effect.OuterRadius), 
                    new Vector2(Position.X + Effect.OuterRadius, Position.Y + Effect.OuterRadius)
                );

                using (var iter = Game.RuntimeLevel.Entities.GetItemsFromBounds(bounds)) {
                    SpatialCollection<RuntimeEntity>.ItemInfo itemInfo = default(SpatialCollection<RuntimeEntity>.ItemInfo);
                    while (iter.GetNext(ref itemInfo)) {
                        // Only items whose own bounds overlap the square around the centre are
                        // measured.
                        if (!bounds.Intersects(itemInfo.Bounds))
                            continue;

                        // Squared distance is tracked so the square root is taken once per entity;
                        // float.MaxValue means no edge was measured.
                        float closestDistance = float.MaxValue;

                        var shapes = itemInfo.Item.GetCollisionList();
                        foreach (var poly in shapes) {
                            // A centre inside any polygon means distance zero, so the remaining
                            // shapes are not checked.
                            if (Geometry.PointInPolygon(Position, poly)) {
                                closestDistance = 0f;
                                break;
                            }

                            var ec = poly.Count;
                            for (int i = 0; i < ec; i++) {
                                var edge = poly.GetEdge(i);
                                var closestPointOnEdge = Geometry.ClosestPointOnLine(Position, edge.Start, edge.End);
                                closestDistance = Math.Min(closestDistance, (closestPointOnEdge - Position).LengthSquared());
                            }
                        }

                        // An entity with no collision polygons never lowers the distance and so
                        // yields no hit.
                        if (closestDistance < float.MaxValue) {
                            var hitInfo = new HitInfo {
                                Entity = itemInfo.Item,
                                Distance = (float)Math.Sqrt(closestDistance)
                            };
                            yield return hitInfo;
                        }
                    }
                }
            }

            public override void Draw (DrawFlags flags) {
                if (EnumExtensions.Check(flags, DrawFlags.DebugEntities)) {
                    using (var pb = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha)) {
                        // The overlay's alpha follows half the current curve value, so the rings
                        // fade with the damage rate.
                        var relativeTime = (float)LocalTime.Seconds - StartTime;
                        var increment = Effect.DamageCurve[relativeTime] * 0.5f;
                        Primitives.FilledRing(pb, Position, 0f, Effect.InnerRadius, new Color(Color.White, increment * Effect.InnerMultiplier), new Color(Color.White, increment * Effect.InnerMultiplier));
                        // The outer ring shades from the inner multiplier to the outer one,
                        // mirroring the falloff used in Update.
                        Primitives.FilledRing(pb, Position, Effect.InnerRadius, Effect.OuterRadius, new Color(Color.White, increment * Effect.InnerMultiplier), new Color(Color.White, increment * Effect.OuterMultiplier));

                        foreach (var hit in FindHits()) {
                            Primitives.OutlinedQuad(pb, hit.Entity.Bounds, Color.Red);
                        }
                    }
                }
            }
        }

        public float InnerRadius;
        public float OuterRadius;
        public float InnerMultiplier;
        public float OuterMultiplier;
        public Squared.Util.Curve<float> DamageCurve;
        public float TotalDamage;

        /// <summary>
        /// NaN marks the sum as not yet computed; if DamageCurve changes later, Initialize must be
        /// called again.
        /// </summary>
        internal float CurveSum = float.NaN;

        public void TriggerAt (RuntimeLevel level, Vector2 center) {
            if (float.IsNaN(CurveSum))
                Initialize();

            // StartTime comes from the level clock, and Update measures elapsed time from it.
            var instance = new CircularDamageEffect.Instance(this, level, center, (float)level.LocalTime.Seconds);
            level.AddNewObject(instance);
        }

        public void Initialize () {
            CurveSum = 0f;

            var resolution = 1f / 60f;
            // Samples the curve at the same 1/60 s steps Update uses, up to and including the
            // curve's end, so the sum matches the ticks actually applied.
            var pos = 0f;

            while (pos <= DamageCurve.End) {
                CurveSum += DamageCurve[pos];
                pos += resolution;
            }
        }
    }
}
