/*
 * Steps a particle by its velocity and bounces it off each polygon edge it crosses. At each
 * crossing, position moves to the hit point, velocity shrinks by the distance already covered, and
 * resultVelocity is reflected about the edge normal. Once no travel remains, it returns
 * CollisionState(true, true).
 */
using System;
using Microsoft.Xna.Framework;
using Squared.Game;

namespace Labyrinth {
    internal class ParticleMotionResolver : ICollisionVisitor {
        public Vector2 position;
        public Vector2 velocity;
        public Vector2 resultPosition;
        public Vector2 resultVelocity;
        internal Bounds bounds;

        public void Reset () {
            resultPosition = position + velocity;
            resultVelocity = velocity;
            // The box reaches two velocities either side of position. It therefore covers the
            // whole segment to resultPosition.
            bounds = new Bounds(position - velocity - velocity, position + velocity + velocity);
        }

        public Bounds GetBounds () {
            return bounds;
        }

        public CollisionState VisitPolygon (Polygon poly) {
            Vector2 intersection = new Vector2();
            bool result = false;

            for (int i = 0; i < poly.Count; i++) {
                var edge = poly.GetEdge(i);
                var surfaceNormal = Vector2.Normalize(edge.End - edge.Start).Perpendicular();

                if (Geometry.DoLinesIntersect(position, resultPosition, edge.Start, edge.End, ref intersection)) {
                    result = true;

                    velocity -= (intersection - position);
                    position = intersection;

                    Vector2.Reflect(ref resultVelocity, ref surfaceNormal, out resultVelocity);
                    // The remaining distance keeps its length but takes the reflected direction.
                    // For example, velocity (4,0) from the origin hitting at (1,0) leaves 3 units
                    // along the bounce.
                    velocity = Vector2.Normalize(resultVelocity) * velocity.Length();
                    resultPosition = position + velocity;

                    // All motion has been used up, so testing further edges would be pointless.
                    if (velocity.LengthSquared() <= 0)
                        return new CollisionState(true, true);
                }
            }

            return result;
        }

        public CollisionState VisitCollidable (ICollidable obj) {
            if (velocity.LengthSquared() <= 0)
                return new CollisionState(true, true);

            return CollisionState.True;
        }
    }
}
