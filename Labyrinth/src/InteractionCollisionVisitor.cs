/*
 * Obstruction checker that reports a collision for IInteractable collidables and none for any
 * other collidable.
 */
using Microsoft.Xna.Framework;
using Squared.Util;

namespace Labyrinth {
    class InteractionCollisionVisitor : AbstractPolygonObstructionChecker {
        public override CollisionState VisitCollidable (ICollidable obj) {
            if (obj is IInteractable)
                return new CollisionState(true, true);
            else
                return false;
        }
    }
}
