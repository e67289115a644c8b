/*
 * Picks the polygon that a segment from start to end should cling to. VisitCollidable screens each
 * object and records it in _CurrentObject. VisitPolygon then weighs that object's hits against
 * minDistance and _PreviousResult. Call Reset between queries, because all three fields carry
 * over.
 */
using System;
using Microsoft.Xna.Framework;
using Squared.Game;

namespace Labyrinth {
    /// <summary>
    /// Used to find ledges a line can cling to
    /// </summary>
    internal class LedgeFinder : ICollisionVisitor {
        protected float minDistance = Single.MaxValue;
        protected ICollidable _CurrentObject, _PreviousResult;

        public ICollidable ignoreObject;
        public Vector2 start;
        public Vector2 end;

        public void Reset () {
            minDistance = Single.MaxValue;
            _CurrentObject = _PreviousResult = null;
        }

        public Bounds GetBounds () {
            return new Bounds(start, end);
        }

        /// <summary>
        /// A null object, or one that is not IClingable, counts as not clingable. This covers
        /// _CurrentObject and _PreviousResult before anything has been recorded.
        /// </summary>
        protected bool IsClingable (ICollidable obj) {
            var clingObj = obj as IClingable;

            if (clingObj == null)
                return false;
            else
                return clingObj.Clingable;
        }

        public CollisionState VisitPolygon (Polygon poly) {
            var result = CollisionState.False;
            var dist = Geometry.LineIntersectPolygon(start, end, poly);
            var thisClingable = IsClingable(_CurrentObject);
            var prevClingable = IsClingable(_PreviousResult);

            if (dist != null) {
                var yetCloser = dist.Value <= minDistance;

                // A hit is taken in three cases: it is no farther than the best so far and its
                // object is clingable; its object is clingable while the previous pick was not,
                // even if it is farther; or it is closer and the previous pick was not clingable.
                // A clingable surface can therefore override a nearer non-clingable one.
                if ((yetCloser && thisClingable != false) || (
                    thisClingable && !prevClingable
                ) || (
                    yetCloser && !prevClingable
                )) {
                    if (yetCloser)
                        minDistance = dist.Value;

                    result = CollisionState.True;
                }
            }

            // Only accepted hits become the previous pick, so later polygons are compared against
            // it.
            if (result.Value == true)
                _PreviousResult = _CurrentObject;

            return result;
        }

        public CollisionState VisitCollidable (ICollidable obj) {
            if (obj == ignoreObject) {
                return CollisionState.False;
            } else if (obj.ShouldObstruct(ignoreObject) == false) {
                return CollisionState.False;
            }

            _CurrentObject = obj;
            return CollisionState.True;
        }
    }
}
