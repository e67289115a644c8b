// Stand-in for Squared.Util's Curve<T> and interpolators (keyed values blended by position).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Squared.Util {
    public delegate T InterpolatorSource<T> (int index);
    public delegate T Interpolator<T> (InterpolatorSource<T> data, int dataOffset, float positionInWindow);

    // Works for any T with T + T and T * float operators (float, Vector2, ...).
    public static class Interpolators<T> {
        static readonly Func<T, T, T> Add = Build<Func<T, T, T>>(Expression.Add, typeof(T));
        static readonly Func<T, float, T> Scale = Build<Func<T, float, T>>(Expression.Multiply, typeof(float));

        static F Build<F> (Func<Expression, Expression, BinaryExpression> op, Type rhs) {
            var a = Expression.Parameter(typeof(T), "a");
            var b = Expression.Parameter(rhs, "b");
            return Expression.Lambda<F>(op(a, b), a, b).Compile();
        }

        // Between data(dataOffset) and data(dataOffset + 1).
        public static T Linear (InterpolatorSource<T> data, int dataOffset, float positionInWindow) {
            return Add(Scale(data(dataOffset), 1 - positionInWindow), Scale(data(dataOffset + 1), positionInWindow));
        }

        // Catmull-Rom spline through data(dataOffset) and data(dataOffset + 1), shaped by their neighbours.
        public static T Cubic (InterpolatorSource<T> data, int dataOffset, float positionInWindow) {
            float t = positionInWindow, t2 = t * t, t3 = t2 * t;
            var result = Scale(data(dataOffset - 1), 0.5f * (-t3 + 2 * t2 - t));
            result = Add(result, Scale(data(dataOffset), 0.5f * (3 * t3 - 5 * t2 + 2)));
            result = Add(result, Scale(data(dataOffset + 1), 0.5f * (-3 * t3 + 4 * t2 + t)));
            return Add(result, Scale(data(dataOffset + 2), 0.5f * (t3 - t2)));
        }
    }

    // Values keyed by position; reading between two points blends them with the first point's
    // interpolator (or the curve's), reading outside the points gives the nearest end value.
    public class Curve<T> : IEnumerable<Curve<T>.Point> {
        public struct Point {
            public float Position;
            public T Value;
            public Interpolator<T> Interpolator;
        }

        public Interpolator<T> Interpolator = Interpolators<T>.Linear;
        readonly List<Point> _Points = new List<Point>();

        public float End {
            get { return (_Points.Count > 0) ? _Points[_Points.Count - 1].Position : 0; }
        }

        T GetValueAtIndex (int index) {
            return _Points[Math.Max(0, Math.Min(index, _Points.Count - 1))].Value;
        }

        public T GetValueAtPosition (float position) {
            int count = _Points.Count;
            if (count == 0)
                return default(T);
            if (position <= _Points[0].Position)
                return _Points[0].Value;
            if (position >= _Points[count - 1].Position)
                return _Points[count - 1].Value;

            int i = 0;
            while (_Points[i + 1].Position < position)
                i++;
            var a = _Points[i];
            float span = _Points[i + 1].Position - a.Position;
            float t = (span > 0) ? (position - a.Position) / span : 0;
            return (a.Interpolator ?? Interpolator)(GetValueAtIndex, i, t);
        }

        public void SetValueAtPosition (float position, T value) {
            SetValueAtPosition(position, value, null);
        }

        public void SetValueAtPosition (float position, T value, Interpolator<T> interpolator) {
            var point = new Point { Position = position, Value = value, Interpolator = interpolator };
            int i = 0;
            while ((i < _Points.Count) && (_Points[i].Position < position))
                i++;
            if ((i < _Points.Count) && (_Points[i].Position == position))
                _Points[i] = point;
            else
                _Points.Insert(i, point);
        }

        public T this[float position] {
            get { return GetValueAtPosition(position); }
            set { SetValueAtPosition(position, value); }
        }

        public void Add (float position, T value, Interpolator<T> interpolator) {
            SetValueAtPosition(position, value, interpolator);
        }

        // Drops the points outside start..end, keeping the values the curve had at start and end.
        public void Clamp (float start, float end) {
            if (_Points.Count == 0)
                return;
            T a = this[start], b = this[end];
            _Points.RemoveAll((p) => (p.Position < start) || (p.Position > end));
            if ((_Points.Count == 0) || (_Points[0].Position != start))
                SetValueAtPosition(start, a);
            if (_Points[_Points.Count - 1].Position != end)
                SetValueAtPosition(end, b);
        }

        public IEnumerator<Point> GetEnumerator () {
            return _Points.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator () {
            return GetEnumerator();
        }
    }
}
