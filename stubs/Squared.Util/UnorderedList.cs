// Stand-in for Squared.Util's UnorderedList<T> (a list whose removals swap in the last item).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Squared.Util {
    public class UnorderedList<T> : IEnumerable<T> {
        T[] _Items;
        int _Count;

        public UnorderedList () : this(16) {
        }

        public UnorderedList (int capacity) {
            _Items = new T[Math.Max(capacity, 1)];
        }

        public int Count {
            get { return _Count; }
        }

        public void Add (T item) {
            Add(ref item);
        }

        public void Add (ref T item) {
            if (_Count == _Items.Length)
                Array.Resize(ref _Items, _Items.Length * 2);
            _Items[_Count++] = item;
        }

        void RemoveAt (int index) {
            _Count -= 1;
            _Items[index] = _Items[_Count];
            _Items[_Count] = default(T);
        }

        public void Clear () {
            Array.Clear(_Items, 0, _Count);
            _Count = 0;
        }

        // The backing array; only the first Count items are in the list.
        public T[] GetBuffer () {
            return _Items;
        }

        public Enumerator GetEnumerator () {
            return new Enumerator(this);
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator () {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator () {
            return GetEnumerator();
        }

        // Items may be replaced or removed while enumerating; a removed item's place is taken by the
        // last item, which is then visited next.
        public struct Enumerator : IEnumerator<T> {
            readonly UnorderedList<T> _List;
            int _Index;

            public Enumerator (UnorderedList<T> list) {
                _List = list;
                _Index = -1;
            }

            public T Current {
                get { return _List._Items[_Index]; }
            }

            object IEnumerator.Current {
                get { return Current; }
            }

            public bool MoveNext () {
                _Index += 1;
                return _Index < _List._Count;
            }

            public bool GetNext (ref T item) {
                if (!MoveNext())
                    return false;
                item = Current;
                return true;
            }

            public void SetCurrent (ref T item) {
                _List._Items[_Index] = item;
            }

            public void RemoveCurrent () {
                _List.RemoveAt(_Index);
                _Index -= 1;
            }

            public void Reset () {
                _Index = -1;
            }

            public void Dispose () {
            }
        }
    }
}
