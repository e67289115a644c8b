// Stand-in for Squared.Game's basic types: Bounds, the anchor/bounds/name interfaces, ReferenceComparer and the extension methods the game calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace Squared.Game {
    public interface INamedObject {
        string Name { get; }
    }

    public interface IHasAnchor {
        Vector2 Anchor { get; }
    }

    public interface IHasBounds {
        Bounds Bounds { get; }
    }

    // An axis-aligned box; edges count as inside for every test.
    public struct Bounds {
        public Vector2 TopLeft, BottomRight;

        public static readonly Bounds Uninitialized = new Bounds { TopLeft = new Vector2(float.MaxValue), BottomRight = new Vector2(float.MinValue) };

        // The box two corners span, given in either order (a line from start to end gives its box).
        public Bounds (Vector2 topLeft, Vector2 bottomRight) {
            TopLeft = Vector2.Min(topLeft, bottomRight);
            BottomRight = Vector2.Max(topLeft, bottomRight);
        }

        public Vector2 TopRight {
            get { return new Vector2(BottomRight.X, TopLeft.Y); }
        }

        public Vector2 BottomLeft {
            get { return new Vector2(TopLeft.X, BottomRight.Y); }
        }

        public Vector2 Center {
            get { return (TopLeft + BottomRight) * 0.5f; }
        }

        public Vector2 Size {
            get { return BottomRight - TopLeft; }
        }

        public bool Intersects (Bounds other) {
            return Intersect(ref this, ref other);
        }

        public static bool Intersect (ref Bounds a, ref Bounds b) {
            return (a.TopLeft.X <= b.BottomRight.X) && (b.TopLeft.X <= a.BottomRight.X) &&
                (a.TopLeft.Y <= b.BottomRight.Y) && (b.TopLeft.Y <= a.BottomRight.Y);
        }

        public bool Contains (Vector2 point) {
            return (point.X >= TopLeft.X) && (point.X <= BottomRight.X) &&
                (point.Y >= TopLeft.Y) && (point.Y <= BottomRight.Y);
        }

        public bool Contains (ref Vector2 point) {
            return Contains(point);
        }

        public Bounds Expand (float x, float y) {
            var v = new Vector2(x, y);
            return new Bounds(TopLeft - v, BottomRight + v);
        }

        public Bounds Translate (Vector2 offset) {
            return new Bounds(TopLeft + offset, BottomRight + offset);
        }

        // The box swept along velocity: the union of this box and the moved one.
        public Bounds ApplyVelocity (Vector2 velocity) {
            return new Bounds(
                Vector2.Min(TopLeft, TopLeft + velocity),
                Vector2.Max(BottomRight, BottomRight + velocity)
            );
        }

        public Bounds Round () {
            return new Bounds(TopLeft.Round(), BottomRight.Round());
        }

        public static Bounds? FromIntersection (Bounds a, Bounds b) {
            return FromIntersection(ref a, ref b);
        }

        public static Bounds? FromIntersection (ref Bounds a, ref Bounds b) {
            var tl = Vector2.Max(a.TopLeft, b.TopLeft);
            var br = Vector2.Min(a.BottomRight, b.BottomRight);
            if ((br.X < tl.X) || (br.Y < tl.Y))
                return null;
            return new Bounds(tl, br);
        }

        public static Bounds FromPoints (params Vector2[] points) {
            var result = Uninitialized;
            foreach (var p in points) {
                result.TopLeft = Vector2.Min(result.TopLeft, p);
                result.BottomRight = Vector2.Max(result.BottomRight, p);
            }
            return result;
        }

        public override string ToString () {
            return String.Format("{{{0} - {1}}}", TopLeft, BottomRight);
        }
    }

    public class ReferenceComparer<T> : IEqualityComparer<T> {
        public bool Equals (T x, T y) {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode (T obj) {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }

    public static class GameExtensionMethods {
        public static float NextFloat (this Random random, float min, float max) {
            return min + (float)random.NextDouble() * (max - min);
        }

        public static double NextDouble (this Random random, double min, double max) {
            return min + random.NextDouble() * (max - min);
        }

        public static Vector2 Round (this Vector2 v) {
            return new Vector2((float)Math.Round(v.X), (float)Math.Round(v.Y));
        }

        public static Vector2 Round (this Vector2 v, int digits) {
            return new Vector2((float)Math.Round(v.X, digits), (float)Math.Round(v.Y, digits));
        }

        public static Vector2 Rotate (this Vector2 v, float radians) {
            float c = (float)Math.Cos(radians), s = (float)Math.Sin(radians);
            return new Vector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
        }

        // With Y pointing down, Perpendicular turns a vector a quarter turn clockwise on screen and PerpendicularLeft anticlockwise.
        public static Vector2 Perpendicular (this Vector2 v) {
            return new Vector2(-v.Y, v.X);
        }

        public static Vector2 PerpendicularLeft (this Vector2 v) {
            return new Vector2(v.Y, -v.X);
        }
    }
}
