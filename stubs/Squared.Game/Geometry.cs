// Stand-in for Squared.Game's Polygon and Geometry: convex polygon tests (separating axes), swept motion resolution, lines and ear-clipping triangulation.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Squared.Game {
    public struct Edge {
        public Vector2 Start, End;

        public Edge (Vector2 start, Vector2 end) {
            Start = start;
            End = end;
        }
    }

    // Vertices relative to Position; the indexer, edges and Bounds give them moved by Position.
    public class Polygon {
        protected Vector2[] _Vertices, _TranslatedVertices;
        protected Vector2 _Position;
        protected Bounds _Bounds;
        protected bool _Dirty = true;

        public Polygon (Vector2[] vertices) {
            _Vertices = vertices;
            _TranslatedVertices = new Vector2[vertices.Length];
            ClearDirtyFlag();
        }

        public Vector2 Position {
            get { return _Position; }
            set {
                _Position = value;
                _Dirty = true;
            }
        }

        public int Count {
            get { return _Vertices.Length; }
        }

        public void SetVertex (int index, Vector2 vertex) {
            _Vertices[index] = vertex;
            _Dirty = true;
        }

        public Vector2 this[int index] {
            get {
                if (_Dirty)
                    ClearDirtyFlag();
                return _TranslatedVertices[index];
            }
        }

        public Bounds Bounds {
            get {
                if (_Dirty)
                    ClearDirtyFlag();
                return _Bounds;
            }
        }

        // From vertex index to the next, wrapping to vertex 0.
        public Edge GetEdge (int index) {
            return new Edge(this[index], this[(index + 1) % _Vertices.Length]);
        }

        protected virtual void ClearDirtyFlag () {
            _Dirty = false;
            for (int i = 0; i < _Vertices.Length; i++)
                _TranslatedVertices[i] = _Vertices[i] + _Position;
            _Bounds = Bounds.FromPoints(_TranslatedVertices);
        }
    }

    public struct ResolvedMotion {
        // The motion as asked would have made the polygons intersect (or they already do).
        public bool WouldHaveIntersected;
        // They would still intersect after ResultVelocity (never: a motion into b is pushed out, one that leaves it is free).
        public bool WillBeIntersecting;
        public Vector2 ResultVelocity;
    }

    // Polygons must be convex. Shapes that overlap by no more than Epsilon along some axis only touch.
    public static class Geometry {
        public const float Epsilon = 0.01f;

        static bool GetAxis (Polygon p, int edge, out Vector2 axis) {
            var e = p.GetEdge(edge);
            axis = new Vector2(e.Start.Y - e.End.Y, e.End.X - e.Start.X);
            var length = axis.Length();
            if (length <= 0)
                return false;
            axis /= length;
            return true;
        }

        static void Project (Polygon p, Vector2 axis, out float min, out float max) {
            min = float.MaxValue;
            max = float.MinValue;
            for (int i = 0; i < p.Count; i++) {
                var d = Vector2.Dot(p[i], axis);
                min = Math.Min(min, d);
                max = Math.Max(max, d);
            }
        }

        public static bool DoPolygonsIntersect (Polygon a, Polygon b) {
            int axes = 0;
            for (int k = 0; k < a.Count + b.Count; k++) {
                Vector2 axis;
                if (!GetAxis((k < a.Count) ? a : b, (k < a.Count) ? k : k - a.Count, out axis))
                    continue;
                axes++;
                float minA, maxA, minB, maxB;
                Project(a, axis, out minA, out maxA);
                Project(b, axis, out minB, out maxB);
                if ((maxA - minB <= Epsilon) || (maxB - minA <= Epsilon))
                    return false;
            }
            return axes > 0;
        }

        // Sweeps a along velocity against b. On a hit the motion into b's surface is cut off where a touches it and the
        // rest of the velocity, along the surface, is kept, so a slides. Touching (overlap up to Epsilon) is no hit: a
        // touching a moves along b or away from it freely, and into it not at all. A already inside b moves freely while
        // that takes it no deeper in (the shortest way out grows no longer); a motion that does is pushed out that way.
        public static ResolvedMotion ResolvePolygonMotion (Polygon a, Polygon b, Vector2 velocity) {
            var result = new ResolvedMotion { ResultVelocity = velocity };
            double enter = double.NegativeInfinity, exit = double.PositiveInfinity, normalSpeed = 0, push = double.PositiveInfinity, depth = double.PositiveInfinity;
            Vector2 normal = Vector2.Zero, pushAxis = Vector2.Zero;
            int axes = 0;

            for (int k = 0; k < a.Count + b.Count; k++) {
                Vector2 axis;
                if (!GetAxis((k < a.Count) ? a : b, (k < a.Count) ? k : k - a.Count, out axis))
                    continue;
                axes++;
                float minA, maxA, minB, maxB;
                Project(a, axis, out minA, out maxA);
                Project(b, axis, out minB, out maxB);
                double speed = Vector2.Dot(velocity, axis), ahead = maxB - (minA + speed), behind = (maxA + speed) - minB;
                depth = Math.Min(depth, Math.Min(maxB - minA, maxA - minB));
                if (Math.Min(ahead, behind) < push) {
                    push = Math.Min(ahead, behind);
                    pushAxis = (ahead < behind) ? axis : -axis;
                }

                if (speed == 0) {
                    if ((maxA - minB <= Epsilon) || (maxB - minA <= Epsilon))
                        return result;
                    continue;
                }

                // How far a reaches into b along the axis from the side it moves in on, and from the side it leaves by.
                double lead = (speed > 0) ? (maxA - minB) : (maxB - minA), trail = (speed > 0) ? (maxB - minA) : (maxA - minB);
                if (trail <= Epsilon)
                    return result;
                double e = -lead / Math.Abs(speed);
                if (lead <= Epsilon)
                    e = Math.Max(e, 0);

                if (e > enter) {
                    enter = e;
                    normal = axis;
                    normalSpeed = speed;
                }
                exit = Math.Min(exit, trail / Math.Abs(speed));
            }

            if ((axes == 0) || (enter >= exit) || (enter >= 1))
                return result;

            result.WouldHaveIntersected = true;
            if (enter < 0) {
                if ((exit >= 1) && (push > depth))
                    result.ResultVelocity = velocity + pushAxis * (float)push;
            } else
                result.ResultVelocity = velocity - normal * (float)(normalSpeed * (1 - enter));
            return result;
        }

        public static bool PointInPolygon (Vector2 point, Polygon poly) {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) {
                Vector2 a = poly[i], b = poly[j];
                if (((a.Y > point.Y) != (b.Y > point.Y)) &&
                    (point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X))
                    inside = !inside;
            }
            return inside;
        }

        static float Cross (Vector2 a, Vector2 b) {
            return a.X * b.Y - a.Y * b.X;
        }

        // The fraction along a1-a2 where it crosses segment b1-b2; null if they do not cross or are parallel.
        static float? IntersectLines (Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2) {
            Vector2 r = a2 - a1, s = b2 - b1, q = b1 - a1;
            var denominator = Cross(r, s);
            if (denominator == 0)
                return null;
            float t = Cross(q, s) / denominator, u = Cross(q, r) / denominator;
            if ((t < 0) || (t > 1) || (u < 0) || (u > 1))
                return null;
            return t;
        }

        public static bool DoLinesIntersect (Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, ref Vector2 intersection) {
            var t = IntersectLines(a1, a2, b1, b2);
            if (t == null)
                return false;
            intersection = a1 + (a2 - a1) * t.Value;
            return true;
        }

        public static float? LineIntersectPolygon (Vector2 start, Vector2 end, Polygon poly) {
            var normal = Vector2.Zero;
            return LineIntersectPolygon(start, end, poly, ref normal);
        }

        // The distance from start to where the segment first crosses an edge of poly; on a hit, surfaceNormal gets
        // that edge's unit normal facing back towards start.
        public static float? LineIntersectPolygon (Vector2 start, Vector2 end, Polygon poly, ref Vector2 surfaceNormal) {
            float? best = null;
            var direction = end - start;
            for (int i = 0; i < poly.Count; i++) {
                var edge = poly.GetEdge(i);
                var t = IntersectLines(start, end, edge.Start, edge.End);
                if ((t == null) || (best.HasValue && (t.Value >= best.Value)))
                    continue;
                best = t;
                var normal = new Vector2(edge.Start.Y - edge.End.Y, edge.End.X - edge.Start.X);
                if (normal.LengthSquared() > 0)
                    normal.Normalize();
                surfaceNormal = (Vector2.Dot(normal, direction) > 0) ? -normal : normal;
            }
            if (best == null)
                return null;
            return best.Value * direction.Length();
        }

        public static Vector2 ClosestPointOnLine (Vector2 point, Vector2 start, Vector2 end) {
            var d = end - start;
            var lengthSquared = d.LengthSquared();
            if (lengthSquared <= 0)
                return start;
            var t = MathHelper.Clamp(Vector2.Dot(point - start, d) / lengthSquared, 0, 1);
            return start + d * t;
        }

        // Ear clipping of a simple polygon (either winding) into triangles of its moved vertices.
        public static IEnumerable<Vector2[]> Triangulate (Polygon poly) {
            var points = new List<Vector2>();
            for (int i = 0; i < poly.Count; i++)
                points.Add(poly[i]);

            float area = 0;
            for (int i = 0; i < points.Count; i++)
                area += Cross(points[i], points[(i + 1) % points.Count]);
            var winding = Math.Sign(area);

            while (points.Count > 3) {
                int ear = -1;
                for (int i = 0; (i < points.Count) && (ear < 0); i++) {
                    Vector2 a = points[(i + points.Count - 1) % points.Count], b = points[i], c = points[(i + 1) % points.Count];
                    if (Math.Sign(Cross(b - a, c - b)) != winding)
                        continue;
                    ear = i;
                    for (int j = 0; j < points.Count; j++) {
                        var p = points[j];
                        if ((p == a) || (p == b) || (p == c))
                            continue;
                        float d1 = Cross(b - a, p - a), d2 = Cross(c - b, p - b), d3 = Cross(a - c, p - c);
                        if ((Math.Sign(d1) != -winding) && (Math.Sign(d2) != -winding) && (Math.Sign(d3) != -winding)) {
                            ear = -1;
                            break;
                        }
                    }
                }

                // No ear: drop a vertex that lies on a straight line, or else (a self-crossing outline) the first.
                if (ear < 0) {
                    int flat = 0;
                    for (int i = 0; i < points.Count; i++)
                        if (Cross(points[i] - points[(i + points.Count - 1) % points.Count], points[(i + 1) % points.Count] - points[i]) == 0)
                            flat = i;
                    points.RemoveAt(flat);
                    continue;
                }

                yield return new[] { points[(ear + points.Count - 1) % points.Count], points[ear], points[(ear + 1) % points.Count] };
                points.RemoveAt(ear);
            }

            if ((points.Count == 3) && (Cross(points[1] - points[0], points[2] - points[1]) != 0))
                yield return points.ToArray();
        }
    }
}
