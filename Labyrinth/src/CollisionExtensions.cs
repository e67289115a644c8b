/*
 * Collision visitors answer with a CollisionState, a verdict plus an early-out flag, and Visit
 * walks them over one collidable: first the object as a whole, then each polygon in its collision
 * list. When a polygon hits, the collidable is stored in result. CompareSizes ranks two bounded
 * objects by the squared length of their diagonals.
 */
using System;
using Microsoft.Xna.Framework;
using Squared.Game;

namespace Labyrinth {
    public struct CollisionState {
        public Boolean Value;
        public Boolean EarlyOut;

        public CollisionState (Boolean value, Boolean earlyOut) {
            Value = value;
            EarlyOut = earlyOut;
        }

        /// <summary>
        /// A plain bool becomes a state with no early-out, so visitors can simply return true or
        /// false.
        /// </summary>
        public static implicit operator CollisionState (Boolean value) {
            return new CollisionState(value, false);
        }

        public static CollisionState Early = new CollisionState(true, true);
        public static CollisionState True = new CollisionState(true, false);
        public static CollisionState False = new CollisionState(false, false);
    }

    public static class CollisionExtensions {
        public static Int32 CompareSizes (this Squared.Game.IHasBounds lhs, Squared.Game.IHasBounds rhs) {
            var lhsSize = (lhs.Bounds.BottomRight - lhs.Bounds.TopLeft).LengthSquared();
            var rhsSize = (rhs.Bounds.BottomRight - rhs.Bounds.TopLeft).LengthSquared();
            // Sign(rhs - lhs) gives -1 when lhs is larger, so a sort using it puts bigger bounds
            // first; for example, sizes 25 and 9 give Sign(-16) = -1.
            return Math.Sign(rhsSize - lhsSize);
        }

        public static Boolean Visit (this ICollisionVisitor visitor, ICollidable collidable, ref ICollidable result) {
            var state = visitor.VisitCollidable(collidable);
            // An early-out on the whole object skips every polygon and returns the object's own
            // verdict.
            if (state.EarlyOut) {
                result = collidable;
                return state.Value;
            }

            if (!state.Value)
                return false;

            var list = collidable.GetCollisionList();
            foreach (var shape in list) {
                state = visitor.VisitPolygon(shape);
                // A hit without EarlyOut still sets result, but the loop goes on and ends
                // returning false, so callers learn of that hit only through result.
                if (state.Value) {
                    result = collidable;
                    if (state.EarlyOut)
                        return true;
                }
            }
            return false;
        }
    }
}
