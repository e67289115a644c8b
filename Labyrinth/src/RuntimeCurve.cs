/*
 * Builds runtime level geometry for sloped pieces defined by Anchor plus two offset points B and
 * C: a curved slope filled with triangulated polygons, and a plain triangle. Both constructors
 * call ComputeSlope first to fill SlopeBegin, SlopeEnd and Corner. The curve's outline is then
 * generated from those fields. Later, ComputeStandingY reads the same fields, shifted by Anchor
 * into world space, to find the floor height under a horizontal span. It uses a cubic easing for
 * the curve and a straight line for the triangle.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Labyrinth {
    public class RuntimeCurve : RuntimeGeometry<LevelCurve> {
        /// <summary>
        /// Subtracting this value and dividing by 1 minus it rescales (t*0.5+0.5)^3 so that t=0
        /// maps to 0 and t=1 maps to 1. At t=0.5 the result is (0.421875 - 0.125) / 0.875 ≈ 0.339.
        /// </summary>
        static readonly float OneHalfCubed = (float)Math.Pow(0.5, 3);

        public Vector2 SlopeBegin, SlopeEnd, Corner;
        /// <summary>
        /// Chooses which end the easing starts from and which way the curve bends.
        /// ComputeSubdivision sets it and ComputeStandingY reuses it, so collision follows the
        /// drawn shape.
        /// </summary>
        public int CurveSign;

        public RuntimeCurve (RuntimeLevel level, LevelCurve curve)
            : base(level, curve) {

            ComputeSlope(Vector2.Zero, curve.B, curve.C);
            ComputeSubdivision(curve.Concave);
        }

        /// <summary>
        /// Scales the longest edge by the subdivision factor (clamped to 0..1), adds 3, then keeps
        /// the result within 8..32. Example: subdivision 0.1 with a longest edge of 100 gives
        /// ceil(10)+3 = 13; subdivision 0 gives 3, which is raised to 8.
        /// </summary>
        static int ComputeVertexCount (Vector2 a, Vector2 b, Vector2 c, float subdivision) {
            var abLength = (a - b).Length();
            var bcLength = (b - c).Length();
            var acLength = (a - c).Length();

            var maxLength = Math.Max(abLength, Math.Max(bcLength, acLength));
            var vertexCount = (int)Math.Ceiling(MathHelper.Clamp(subdivision, 0, 1) * maxLength);
            vertexCount += 3;
            vertexCount = Math.Max(8, Math.Min(vertexCount, 32));
            return vertexCount;
        }

        void ComputeSubdivision (bool concave) {
            int vertexCount = ComputeVertexCount(Vector2.Zero, LevelGeometry.B, LevelGeometry.C, LevelGeometry.Subdivision);
            var poly = new Squared.Game.Polygon(new Vector2[vertexCount]);
            float xDelta = SlopeEnd.X - SlopeBegin.X;
            float yDelta = SlopeEnd.Y - SlopeBegin.Y;

            // A product of three signs: the slope direction, whether Corner sits at the smaller Y
            // of the slope ends, and concavity. Flipping any one of them flips the bend.
            CurveSign = Math.Sign(yDelta) * ((Corner.Y == Math.Min(SlopeBegin.Y, SlopeEnd.Y)) ? -1 : 1) * (concave ? -1 : 1);

            // Spaces vertexCount-1 points evenly in X from SlopeBegin to SlopeEnd, leaving the
            // final slot for Corner to close the polygon.
            for (int i = 0, l = vertexCount - 2; i <= l; i++) {
                // Compute the vertex's progress along the linear axis from 0 to 1
                float xAmount = (float)i / l;
                float absCurveAmount;

                if (CurveSign < 0)
                    absCurveAmount = 1.0f - xAmount;
                else
                    absCurveAmount = xAmount;

                float yAmountCurved = ((float)Math.Pow(absCurveAmount * 0.5f + 0.5f, 3) - OneHalfCubed) / (1f - OneHalfCubed);

                // Compute the vertex's xy position
                float x = SlopeBegin.X + xDelta * xAmount;
                // Both branches meet the endpoints. With a positive sign, i=0 gives SlopeBegin.Y
                // and i=l gives SlopeEnd.Y. With a negative sign absCurveAmount runs from 1 to 0,
                // so i=0 gives SlopeEnd.Y - yDelta = SlopeBegin.Y.
                float y = (CurveSign < 0 ? SlopeEnd.Y : SlopeBegin.Y) + yDelta * yAmountCurved * CurveSign;

                poly.SetVertex(i, new Vector2(x, y));
            }

            // Set the last vertex to equal the corner
            poly.SetVertex(vertexCount - 1, Corner);

            // Finally, triangulate the vertices and create DrawablePolygons
            _DrawList = _CollisionList = (
                from tri in Squared.Game.Geometry.Triangulate(poly)
                select new DrawablePolygon(tri)
            ).ToArray();
        }

        /// <summary>
        /// Takes the first edge, in the order a-b, a-c, b-c, that is neither horizontal nor
        /// vertical. It stores that edge with the smaller-X end as SlopeBegin and makes the
        /// remaining vertex Corner. If every edge is axis-aligned, it returns false without
        /// touching the fields.
        /// </summary>
        bool ComputeSlope (Vector2 a, Vector2 b, Vector2 c) {
            Func<Vector2, Vector2, Vector2, bool> test = (fa, fb, fc) => {
                Vector2 edge = fb - fa;
                if ((edge.X != 0) && (edge.Y != 0)) {
                    if (fb.X > fa.X) {
                        SlopeBegin = fa;
                        SlopeEnd = fb;
                        Corner = fc;
                        return true;
                    } else {
                        SlopeBegin = fb;
                        SlopeEnd = fa;
                        Corner = fc;
                        return true;
                    }
                }

                return false;
            };

            if (test(a, b, c))
                return true;
            else if (test(a, c, b))
                return true;
            else if (test(b, c, a))
                return true;

            return false;
        }

        /// <summary>
        /// Returns null when Corner's Y is no greater than both slope ends, or when the span x1..x2
        /// lies wholly left of the slope start or at/right of its end. Otherwise it offsets the
        /// slope by Anchor into world space.
        /// </summary>
        public override float? ComputeStandingY (float x1, float x2, float y) {
            if (Corner.Y <= Math.Min(SlopeBegin.Y, SlopeEnd.Y))
                return null;

            var a = SlopeBegin + Anchor;
            var b = SlopeEnd + Anchor;

            if (x2 <= a.X)
                return null;
            else if (x1 >= b.X)
                return null;

            return ComputeStandingY(a, b, x1, x2, y);
        }

        /// <summary>
        /// Evaluates the same eased curve as ComputeSubdivision at a single X, with progress
        /// pre-halved. Example: slope (0,0) to (100,50), CurveSign 1, span 40..60 gives oX 40 and
        /// progress 0.2. Then (0.7^3 - 0.125) / 0.875 ≈ 0.249, so oY ≈ 12.46, which floors to 12.
        /// </summary>
        float ComputeStandingY (Vector2 slopeBegin, Vector2 slopeEnd, float x1, float x2, float _y) {
            if (x2 <= slopeBegin.X)
                return slopeBegin.Y;
            else if (x1 >= slopeEnd.X)
                return slopeEnd.Y;

            var xDelta = slopeEnd.X - slopeBegin.X;
            var yDelta = slopeEnd.Y - slopeBegin.Y;

            // Samples the span edge that gives the smaller Y: the left edge when Y grows to the
            // right, otherwise the right edge.
            float oX = (yDelta > 0) ? x1 : x2;
            float progress = MathHelper.Clamp((oX - slopeBegin.X) / xDelta, 0, 1) * 0.5f;

            float y = ((float)Math.Pow((CurveSign < 0 ? (0.5f - progress) : progress) + 0.5, 3) - OneHalfCubed) / (1f - OneHalfCubed);
            float oY = (CurveSign < 0 ? slopeEnd.Y : slopeBegin.Y) + yDelta * y * CurveSign;
            var result = (float)Math.Floor(oY);
            return result;
        }

        protected override Squared.Game.Bounds GetBounds () {
            return Squared.Game.Bounds.FromPoints(new[] {
                Anchor,
                Anchor + LevelGeometry.B, 
                Anchor + LevelGeometry.C
            });
        }
    }

    public class RuntimeTriangle : RuntimeGeometry<LevelTriangle> {
        public Vector2 SlopeBegin, SlopeEnd, Corner;

        public RuntimeTriangle (RuntimeLevel level, LevelTriangle triangle)
            : base(level, triangle) {

            ComputeSlope(Vector2.Zero, triangle.B, triangle.C);
            var polygon = new DrawablePolygon(new[] {
                Vector2.Zero,
                triangle.B,
                triangle.C
            });
            _CollisionList = _DrawList = new[] {
                polygon
            };
        }

        bool ComputeSlope (Vector2 a, Vector2 b, Vector2 c) {
            Func<Vector2, Vector2, Vector2, bool> test = (fa, fb, fc) => {
                Vector2 edge = fb - fa;
                if ((edge.X != 0) && (edge.Y != 0)) {
                    if (fb.X > fa.X) {
                        SlopeBegin = fa;
                        SlopeEnd = fb;
                        Corner = fc;
                        return true;
                    } else {
                        SlopeBegin = fb;
                        SlopeEnd = fa;
                        Corner = fc;
                        return true;
                    }
                }

                return false;
            };

            if (test(a, b, c))
                return true;
            else if (test(a, c, b))
                return true;
            else if (test(b, c, a))
                return true;

            return false;
        }

        public override float? ComputeStandingY (float x1, float x2, float y) {
            if (Corner.Y <= Math.Min(SlopeBegin.Y, SlopeEnd.Y))
                return null;

            var a = SlopeBegin + Anchor;
            var b = SlopeEnd + Anchor;

            if (x2 <= a.X)
                return null;
            else if (x1 >= b.X)
                return null;

            return ComputeStandingY(a, b, x1, x2, y);
        }

        /// <summary>
        /// A straight-line interpolation along the slope, floored. Example: slope (0,0) to
        /// (100,50), span 40..60 gives oX 40 and alpha 0.4, so the result is 20. Here x1 equal to
        /// the slope end still reaches interpolation, where alpha clamps to 1.
        /// </summary>
        public static float ComputeStandingY (Vector2 slopeBegin, Vector2 slopeEnd, float x1, float x2, float y) {
            var triAx = slopeBegin.X;
            var triBx = slopeEnd.X;
            var triAy = slopeBegin.Y;
            var triBy = slopeEnd.Y;

            if (x2 <= triAx)
                return triAy;
            else if (x1 > triBx)
                return triBy;

            var triWidth = triBx - triAx;
            var triHeight = triBy - triAy;
            // If we are sliding downhill, the lowest point is the right edge of the box, otherwise it's the left
            float oX = (triHeight > 0) ? x1 : x2;
            float alpha = (oX - triAx) / triWidth;
            float result = (float)Math.Floor(triAy + (triHeight * MathHelper.Clamp(alpha, 0, 1)));
            return result;
        }

        protected override Squared.Game.Bounds GetBounds () {
            return Squared.Game.Bounds.FromPoints(new[] {
                Anchor,
                Anchor + LevelGeometry.B, 
                Anchor + LevelGeometry.C
            });
        }
    }
}
