/*
 * Finds where a line cast from start to end first meets level polygons, skipping the fluid it
 * belongs to. Set start and end, then call Reset before visiting; Reset makes end the default
 * result and sets the bounds to the span being searched.
 */
using Microsoft.Xna.Framework;
using Squared.Game;

namespace Labyrinth {
    public class FluidMotionResolver : ICollisionVisitor {
        public RuntimeFluid Fluid;
        public Vector2 start, end, result;

        protected Bounds bounds;

        protected float minDistance = float.MaxValue;

        public void Reset () {
            result = end;
            minDistance = float.MaxValue;
            bounds = new Bounds(start, end);
        }

        public Bounds GetBounds () {
            return bounds;
        }

        public CollisionState VisitPolygon (Polygon poly) {
            Vector2 shapeNormal = Vector2.Zero;
            var distance = Squared.Game.Geometry.LineIntersectPolygon(start, end, poly, ref shapeNormal);

            if (distance.HasValue) {
                if (distance.Value < minDistance) {
                    minDistance = distance.Value;
                    // Only a nearer hit replaces the result, which keeps start's X and moves along
                    // +Y by the hit distance, so only the vertical extent of the cast is used.
                    result = start + new Vector2(0, minDistance);
                    return CollisionState.True;
                }
            }
            return CollisionState.False;
        }

        public CollisionState VisitCollidable (ICollidable obj) {
            if (obj == Fluid)
                return CollisionState.False;

            return CollisionState.True;
        }
    }
}
