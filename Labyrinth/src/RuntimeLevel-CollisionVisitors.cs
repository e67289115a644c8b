/*
 * Collision visitors built around one RuntimeEntity. Two of them decide which collidables block
 * its motion or count as obstructions. StandingSurfaceVisitor gathers the standable objects the
 * walk reports, and RidingUpdateVisitor records rideables whose polygons touch Bounds, along with
 * an overlapping fluid and a fallback surface. Each visitor skips the entity itself and, except
 * for fluids in RidingUpdateVisitor, any collidable whose ShouldObstruct excludes the entity.
 * RidingUpdateVisitor needs Bounds set before Reset, which builds its test polygon from Bounds. It
 * also depends on VisitCollidable storing the current rideable before that rideable's polygons are
 * visited.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Squared.Game;

namespace Labyrinth {
    internal class EntityMotionResolver : AbstractPolygonMotionResolver {
        public RuntimeEntity Entity;

        public EntityMotionResolver (RuntimeEntity entity) {
            Entity = entity;
        }

        public override CollisionState VisitCollidable (ICollidable obj) {
            if (obj == Entity) {
                return false;
            } else if (!obj.ShouldObstruct(this.Entity) || !this.Entity.ShouldObstruct(obj)) {
                return new CollisionState(false, false);
            }

            var rider = obj as IRider;
            // An entity carrying a rider is not blocked by that rider.
            if ((rider != null) && Entity.IsBeingRiddenBy(rider)) {
                return false;
            }

            return true;
        }
    }

    internal class EntityObstructionChecker : AbstractPolygonObstructionChecker {
        public RuntimeEntity Entity;
        public bool IgnoreRiding;

        public EntityObstructionChecker (RuntimeEntity entity) {
            Entity = entity;
            IgnoreRiding = false;
        }

        public override CollisionState VisitCollidable (ICollidable obj) {
            if (obj == Entity) {
                return false;
            } else if (!obj.ShouldObstruct(this.Entity)) {
                return new CollisionState(false, false);
            }

            var rider = obj as IRider;
            if ((rider != null) && Entity.IsBeingRiddenBy(rider)) {
                return false;
            }

            // With IgnoreRiding set, the object the entity rides does not count as an obstruction
            // either.
            if (IgnoreRiding) {
                var rideable = obj as IRideable;
                if ((rideable != null) && Entity.IsRiding(rideable)) {
                    return false;
                }
            }

            return true;
        }
    }

    public class StandingSurfaceVisitor : ICollisionVisitor {
        public RuntimeEntity Entity;
        public Bounds Bounds;
        /// <summary>
        /// Accumulates across walks until Reset clears it.
        /// </summary>
        public List<IStandable> Results = new List<IStandable>();

        public StandingSurfaceVisitor (RuntimeEntity entity) {
            Entity = entity;
        }

        public Bounds GetBounds () {
            return Bounds;
        }

        public CollisionState VisitCollidable (ICollidable obj) {
            if (obj == Entity) {
                return new CollisionState(false, false);
            } else if (!obj.ShouldObstruct(this.Entity)) {
                return new CollisionState(false, false);
            }

            var standable = obj as IStandable;
            if (standable != null) {
                Results.Add(standable);
            }

            // An early-out with a false value skips the polygon tests and lets the scan go on, so
            // every surface is gathered; polygons are never visited, since VisitPolygon throws.
            return new CollisionState(false, true);
        }

        public void Reset () {
            Results.Clear();
        }

        public CollisionState VisitPolygon (Polygon poly) {
            throw new System.NotSupportedException();
        }
    }

    public class RidingUpdateVisitor : ICollisionVisitor {
        public RuntimeEntity Entity;
        public Bounds Bounds;
        public Bounds EntityBounds;
        public Dictionary<IRideable, int> Results;
        public List<IRideable> NewItems;
        public RuntimeFluid Fluid;
        public ICollidable FallbackSurface;

        /// <summary>
        /// The four vertices are rewritten from Bounds in each Reset, so one polygon serves every
        /// test.
        /// </summary>
        public Polygon BoundsPoly = new Polygon(new Vector2[] {
            Vector2.Zero, Vector2.Zero, Vector2.Zero, Vector2.Zero
        });

        public int Flag;
        protected IRideable _CurrentRideable;

        public RidingUpdateVisitor (RuntimeEntity entity) {
            Entity = entity;
            Results = new Dictionary<IRideable, int>();
            NewItems = new List<IRideable>();
        }

        public Bounds GetBounds () {
            return Bounds;
        }

        public CollisionState VisitCollidable (ICollidable obj) {
            if (obj == Entity) {
                return new CollisionState(false, false);
            }

            var isFluid = (obj as RuntimeFluid) != null;
            if (!isFluid && !obj.ShouldObstruct(this.Entity)) {
                return new CollisionState(false, false);
            }

            // Fluids are examined even when they do not obstruct; only the first one whose water
            // bounds intersect EntityBounds is kept.
            if (isFluid && this.Fluid == null) {
                var rtf = (RuntimeFluid)obj;
                var wb = rtf.GetWaterBounds();

                if (wb.Intersects(EntityBounds))
                    this.Fluid = rtf;
            }

            _CurrentRideable = obj as IRideable;
            if (_CurrentRideable == null) {
                // The first non-rideable collidable reached, which can be a fluid, becomes the
                // fallback surface.
                if (FallbackSurface == null)
                    FallbackSurface = obj;
                return new CollisionState(false, false);
            }

            return true;
        }

        /// <summary>
        /// Copies previousList into Results; an entry refreshed during the walk gets the new flag,
        /// while an untouched one keeps its older value.
        /// </summary>
        public void Reset (Dictionary<IRideable, int> previousList, int flag) {
            Fluid = null;
            FallbackSurface = null;
            NewItems.Clear();
            Results.Clear();
            foreach (var kvp in previousList)
                Results.Add(kvp.Key, kvp.Value);
            Flag = flag;
            _CurrentRideable = null;

            BoundsPoly.SetVertex(0, Bounds.TopLeft);
            BoundsPoly.SetVertex(1, Bounds.TopRight);
            BoundsPoly.SetVertex(2, Bounds.BottomRight);
            BoundsPoly.SetVertex(3, Bounds.BottomLeft);
        }

        public CollisionState VisitPolygon (Polygon poly) {
            if (Geometry.DoPolygonsIntersect(BoundsPoly, poly)) {
                // Example: with previous results {P: 3} and Flag 4, touching P sets it to 4, while
                // touching an unknown Q adds Q to NewItems rather than to Results.
                if (Results.ContainsKey(_CurrentRideable)) {
                    Results[_CurrentRideable] = Flag;
                } else {
                    NewItems.Add(_CurrentRideable);
                }
                return new CollisionState(true, true);
            } else {
                return false;
            }
        }
    }
}
