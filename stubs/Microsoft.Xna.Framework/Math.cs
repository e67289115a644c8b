// Stand-in for XNA 3.1's math types (Microsoft.Xna.Framework): Vector2/3/4, Point, Rectangle, Matrix, MathHelper, as XNA defines them.
using System;

namespace Microsoft.Xna.Framework {
    [Serializable]
    public struct Vector2 : IEquatable<Vector2> {
        public float X, Y;

        public static readonly Vector2 Zero = new Vector2(0f, 0f);
        public static readonly Vector2 One = new Vector2(1f, 1f);

        public Vector2 (float x, float y) {
            X = x;
            Y = y;
        }

        public Vector2 (float value) {
            X = Y = value;
        }

        public float Length () {
            return (float)Math.Sqrt(X * X + Y * Y);
        }

        public float LengthSquared () {
            return X * X + Y * Y;
        }

        public void Normalize () {
            float n = 1f / (float)Math.Sqrt(X * X + Y * Y);
            X *= n;
            Y *= n;
        }

        public static Vector2 Normalize (Vector2 value) {
            float n = 1f / (float)Math.Sqrt(value.X * value.X + value.Y * value.Y);
            return new Vector2(value.X * n, value.Y * n);
        }

        public static float Dot (Vector2 a, Vector2 b) {
            return a.X * b.X + a.Y * b.Y;
        }

        public static Vector2 Lerp (Vector2 a, Vector2 b, float amount) {
            return new Vector2(a.X + (b.X - a.X) * amount, a.Y + (b.Y - a.Y) * amount);
        }

        public static Vector2 Min (Vector2 a, Vector2 b) {
            return new Vector2(a.X < b.X ? a.X : b.X, a.Y < b.Y ? a.Y : b.Y);
        }

        public static Vector2 Max (Vector2 a, Vector2 b) {
            return new Vector2(a.X > b.X ? a.X : b.X, a.Y > b.Y ? a.Y : b.Y);
        }

        public static void Add (ref Vector2 a, ref Vector2 b, out Vector2 result) {
            result.X = a.X + b.X;
            result.Y = a.Y + b.Y;
        }

        public static void Reflect (ref Vector2 vector, ref Vector2 normal, out Vector2 result) {
            float d = vector.X * normal.X + vector.Y * normal.Y;
            result = new Vector2(vector.X - 2f * d * normal.X, vector.Y - 2f * d * normal.Y);
        }

        public static Vector2 operator - (Vector2 v) {
            return new Vector2(-v.X, -v.Y);
        }

        public static Vector2 operator + (Vector2 a, Vector2 b) {
            return new Vector2(a.X + b.X, a.Y + b.Y);
        }

        public static Vector2 operator - (Vector2 a, Vector2 b) {
            return new Vector2(a.X - b.X, a.Y - b.Y);
        }

        public static Vector2 operator * (Vector2 a, Vector2 b) {
            return new Vector2(a.X * b.X, a.Y * b.Y);
        }

        public static Vector2 operator * (Vector2 a, float s) {
            return new Vector2(a.X * s, a.Y * s);
        }

        public static Vector2 operator / (Vector2 a, Vector2 b) {
            return new Vector2(a.X / b.X, a.Y / b.Y);
        }

        public static Vector2 operator / (Vector2 a, float d) {
            float n = 1f / d;
            return new Vector2(a.X * n, a.Y * n);
        }

        public static bool operator == (Vector2 a, Vector2 b) {
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator != (Vector2 a, Vector2 b) {
            return a.X != b.X || a.Y != b.Y;
        }

        public bool Equals (Vector2 other) {
            return X == other.X && Y == other.Y;
        }

        public override bool Equals (object obj) {
            return obj is Vector2 && Equals((Vector2)obj);
        }

        public override int GetHashCode () {
            return X.GetHashCode() + Y.GetHashCode();
        }

        public override string ToString () {
            return String.Format("{{X:{0} Y:{1}}}", X, Y);
        }
    }

    /// <summary>
    /// Carries only fields, constructors and ToString, while XNA's Vector3 also has arithmetic,
    /// equality and static helpers.
    /// </summary>
    [Serializable]
    public struct Vector3 {
        public float X, Y, Z;

        public Vector3 (float x, float y, float z) {
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3 (Vector2 value, float z) {
            X = value.X;
            Y = value.Y;
            Z = z;
        }

        public override string ToString () {
            return String.Format("{{X:{0} Y:{1} Z:{2}}}", X, Y, Z);
        }
    }

    /// <summary>
    /// Carries only fields, a constructor and ToString, while XNA's Vector4 also has arithmetic,
    /// equality and static helpers.
    /// </summary>
    [Serializable]
    public struct Vector4 {
        public float X, Y, Z, W;

        public Vector4 (float x, float y, float z, float w) {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public override string ToString () {
            return String.Format("{{X:{0} Y:{1} Z:{2} W:{3}}}", X, Y, Z, W);
        }
    }

    [Serializable]
    public struct Point : IEquatable<Point> {
        public int X, Y;

        public Point (int x, int y) {
            X = x;
            Y = y;
        }

        public static bool operator == (Point a, Point b) {
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator != (Point a, Point b) {
            return a.X != b.X || a.Y != b.Y;
        }

        public bool Equals (Point other) {
            return this == other;
        }

        public override bool Equals (object obj) {
            return obj is Point && this == (Point)obj;
        }

        public override int GetHashCode () {
            return X.GetHashCode() + Y.GetHashCode();
        }

        public override string ToString () {
            return String.Format("{{X:{0} Y:{1}}}", X, Y);
        }
    }

    /// <summary>
    /// Has no Equals override or == operator, unlike XNA's Rectangle, so Equals falls back to
    /// ValueType's field-by-field comparison.
    /// </summary>
    [Serializable]
    public struct Rectangle {
        public int X, Y, Width, Height;

        public Rectangle (int x, int y, int width, int height) {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int Left { get { return X; } }
        public int Right { get { return X + Width; } }
        public int Top { get { return Y; } }
        public int Bottom { get { return Y + Height; } }

        public Point Location {
            get { return new Point(X, Y); }
            set { X = value.X; Y = value.Y; }
        }

        public Point Center {
            get { return new Point(X + Width / 2, Y + Height / 2); }
        }

        public bool Contains (int x, int y) {
            return X <= x && x < X + Width && Y <= y && y < Y + Height;
        }

        public bool Contains (Point value) {
            return Contains(value.X, value.Y);
        }

        public bool Intersects (Rectangle value) {
            return value.X < X + Width && X < value.X + value.Width &&
                value.Y < Y + Height && Y < value.Y + value.Height;
        }

        public override string ToString () {
            return String.Format("{{X:{0} Y:{1} Width:{2} Height:{3}}}", X, Y, Width, Height);
        }
    }

    // Row-vector convention: translation lives in M41..M43.
    [Serializable]
    public struct Matrix {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        public static Matrix Identity {
            get { return new Matrix { M11 = 1f, M22 = 1f, M33 = 1f, M44 = 1f }; }
        }

        public static Matrix CreateTranslation (float x, float y, float z) {
            var m = Identity;
            m.M41 = x;
            m.M42 = y;
            m.M43 = z;
            return m;
        }

        public static Matrix CreateScale (float x, float y, float z) {
            return new Matrix { M11 = x, M22 = y, M33 = z, M44 = 1f };
        }

        public static Matrix CreateOrthographicOffCenter (float left, float right, float bottom, float top, float zNearPlane, float zFarPlane) {
            return new Matrix {
                M11 = 2f / (right - left),
                M22 = 2f / (top - bottom),
                M33 = 1f / (zNearPlane - zFarPlane),
                M41 = (left + right) / (left - right),
                M42 = (top + bottom) / (bottom - top),
                M43 = zNearPlane / (zNearPlane - zFarPlane),
                M44 = 1f
            };
        }

        public static Matrix Multiply (Matrix a, Matrix b) {
            Matrix r;
            r.M11 = a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.M41;
            r.M12 = a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42;
            r.M13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.M43;
            r.M14 = a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44;
            r.M21 = a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.M41;
            r.M22 = a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.M42;
            r.M23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.M43;
            r.M24 = a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44;
            r.M31 = a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.M41;
            r.M32 = a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.M42;
            r.M33 = a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.M43;
            r.M34 = a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44;
            r.M41 = a.M41 * b.M11 + a.M42 * b.M21 + a.M43 * b.M31 + a.M44 * b.M41;
            r.M42 = a.M41 * b.M12 + a.M42 * b.M22 + a.M43 * b.M32 + a.M44 * b.M42;
            r.M43 = a.M41 * b.M13 + a.M42 * b.M23 + a.M43 * b.M33 + a.M44 * b.M43;
            r.M44 = a.M41 * b.M14 + a.M42 * b.M24 + a.M43 * b.M34 + a.M44 * b.M44;
            return r;
        }
    }

    public static class MathHelper {
        public const float Pi = 3.141593f;
        public const float TwoPi = 6.283185f;
        public const float PiOver2 = 1.570796f;
        public const float PiOver4 = 0.7853982f;

        public static float Clamp (float value, float min, float max) {
            value = (value > max) ? max : value;
            return (value < min) ? min : value;
        }

        public static float Lerp (float value1, float value2, float amount) {
            return value1 + (value2 - value1) * amount;
        }

        public static float ToRadians (float degrees) {
            return degrees * 0.01745329f;
        }
    }

    public enum PlayerIndex {
        One, Two, Three, Four
    }
}
