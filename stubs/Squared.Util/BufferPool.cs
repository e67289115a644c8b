// Stand-in for Squared.Util's BufferPool<T> and DisposableBufferPool<T> (reusable arrays of an exact size).
using System;
using System.Collections.Generic;

namespace Squared.Util {
    public static class BufferPool<T> {
        public static int MaxPoolCount = 8;
        public static int MaxBufferSize = 4096;
        static readonly List<T[]> _Pool = new List<T[]>();

        public class Buffer : IDisposable {
            public T[] Data;

            internal Buffer (T[] data) {
                Data = data;
            }

            public void Clear (int index, int count) {
                Array.Clear(Data, index, count);
            }

            // Returns the array to the pool unless it is larger than MaxBufferSize or the pool is full.
            public virtual void Dispose () {
                var data = Data;
                Data = null;
                if ((data == null) || (data.Length > MaxBufferSize))
                    return;
                lock (_Pool)
                    if (_Pool.Count < MaxPoolCount)
                        _Pool.Add(data);
            }
        }

        // Data is exactly size items long; a pooled array may still hold old items.
        public static Buffer Allocate (int size) {
            return new Buffer(Take(size));
        }

        internal static T[] Take (int size) {
            lock (_Pool)
                for (int i = 0; i < _Pool.Count; i++)
                    if (_Pool[i].Length == size) {
                        var result = _Pool[i];
                        _Pool.RemoveAt(i);
                        return result;
                    }
            return new T[size];
        }
    }

    // Disposing the buffer also disposes and clears the items in it.
    public static class DisposableBufferPool<T> {
        public class DisposableBuffer : BufferPool<T>.Buffer {
            internal DisposableBuffer (T[] data) : base(data) {
            }

            public override void Dispose () {
                if (Data != null)
                    for (int i = 0; i < Data.Length; i++) {
                        var d = Data[i] as IDisposable;
                        if (d != null)
                            d.Dispose();
                        Data[i] = default(T);
                    }
                base.Dispose();
            }
        }

        public static DisposableBuffer Allocate (int size) {
            return new DisposableBuffer(BufferPool<T>.Take(size));
        }
    }
}
