using System;
using Microsoft.Xna.Framework;
using Squared.Game;

namespace Labyrinth {
    /// <summary>
    /// Used to move a point around, resolving any terrain it collides with
    /// </summary>
    internal class PointMotionResolver : ICollisionVisitor {
        protected float minDistance = Single.MaxValue;

        public ICollidable ignoreObject;
        public Vector2 start;
        public Vector2 end;
        public Vector2 result;
        public Vector2 direction;
        public Vector2 surfaceNormal;

        /// <summary>
        /// Call after setting start and end. With no hit, result stays at end, so the point makes
        /// the full move.
        /// </summary>
        public void Reset () {
            result = end;
            minDistance = Single.MaxValue;
            surfaceNormal = new Vector2();
        }

        public Bounds GetBounds () {
            return new Bounds(start, end);
        }

        public CollisionState VisitPolygon (Polygon poly) {
            var normal = new Vector2();
            var dist = Geometry.LineIntersectPolygon(start, end, poly, ref normal);
            // Only a hit nearer than every earlier one moves the result and sets the normal.
            if (dist != null && dist.Value < minDistance) {
                minDistance = dist.Value;
                surfaceNormal = normal;
                // The result is placed along direction, not along the start-to-end segment.
                result = start + direction * minDistance;
                return CollisionState.True;
            }

            return CollisionState.False;
        }

        public CollisionState VisitCollidable (ICollidable obj) {
            // Converts implicitly from bool: every object except ignoreObject is tested.
            return obj != ignoreObject;
        }
    }
}
