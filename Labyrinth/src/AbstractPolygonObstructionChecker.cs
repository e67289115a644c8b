/*
 * Tests one polygon, objectShape, against other polygons. Subclasses decide which collidables are
 * visited, and any overlap found here yields CollisionState.Early.
 */
using Microsoft.Xna.Framework;
using Squared.Game;

namespace Labyrinth {
    internal abstract class AbstractPolygonObstructionChecker : ICollisionVisitor {
        public Polygon objectShape = null;

        public abstract CollisionState VisitCollidable (ICollidable obj);

        /// <summary>
        /// objectShape must be assigned before a query, because this reads it with no null check.
        /// </summary>
        public Bounds GetBounds () {
            return objectShape.Bounds;
        }

        public virtual CollisionState VisitPolygon (Polygon poly) {
            if (Geometry.DoPolygonsIntersect(objectShape, poly)) {
                return CollisionState.Early;
            } else {
                return CollisionState.False;
            }
        }
    }
}
