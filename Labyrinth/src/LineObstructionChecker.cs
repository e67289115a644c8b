/*
 * A collision visitor that tests the segment from start to end against polygons, skipping
 * ignoreObject. It remembers the nearest hit distance, so a polygon reports true only when it is
 * closer than every earlier hit. Reset must run before the checker is reused for a new query. The
 * entity variant also lets each object decide, through ShouldObstruct, whether it blocks.
 */
using System;
using Microsoft.Xna.Framework;
using Squared.Game;

namespace Labyrinth {
    internal class LineObstructionChecker : ICollisionVisitor {
        public ICollidable ignoreObject;
        public Vector2 start;
        public Vector2 end;

        protected Single minDistance = Single.MaxValue;

        public void Reset () {
            minDistance = Single.MaxValue;
        }

        public Bounds GetBounds () {
            return new Bounds(start, end);
        }

        public virtual CollisionState VisitPolygon (Polygon poly) {
            float? result = Geometry.LineIntersectPolygon(start, end, poly);
            // Because minDistance only shrinks, Visit leaves result on the collidable with the
            // nearest hit found so far.
            if (result != null && result.Value < minDistance) {
                minDistance = result.Value;
                return true;
            }

            return false;
        }

        public virtual CollisionState VisitCollidable (ICollidable obj) {
            return obj != ignoreObject;
        }
    }

    internal class EntityLineObstructionChecker : LineObstructionChecker {
        public override CollisionState VisitCollidable (ICollidable obj) {
            // The object is accepted only if it is not the ignored one and it says it should
            // obstruct that object.
            return (obj != ignoreObject) && obj.ShouldObstruct(ignoreObject);
        }
    }
}
