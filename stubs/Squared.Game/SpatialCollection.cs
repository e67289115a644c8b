// Stand-in for Squared.Game's SpatialCollection: items indexed by their bounds in a sparse grid of square sectors.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Squared.Util;

namespace Squared.Game {
    public class SpatialCollection<T> : IEnumerable<T> where T : class, IHasBounds {
        public class ItemInfo {
            public T Item;
            public Bounds Bounds;
            internal Point MinSector, MaxSector;
        }

        // A query's items, taken when it was made, so the collection may change while they are read.
        public class Enumerator : IEnumerator<ItemInfo>, IEnumerable<ItemInfo> {
            readonly List<ItemInfo> _Items;
            int _Index = -1;

            internal Enumerator (List<ItemInfo> items) {
                _Items = items;
            }

            public ItemInfo Current {
                get { return _Items[_Index]; }
            }

            object IEnumerator.Current {
                get { return Current; }
            }

            public bool MoveNext () {
                return ++_Index < _Items.Count;
            }

            public bool GetNext (ref ItemInfo item) {
                if (!MoveNext())
                    return false;
                item = Current;
                return true;
            }

            // The items not read yet, in a pooled buffer exactly count long.
            public BufferPool<ItemInfo>.Buffer GetAsBuffer (out int count) {
                count = _Items.Count - (_Index + 1);
                var result = BufferPool<ItemInfo>.Allocate(count);
                _Items.CopyTo(_Index + 1, result.Data, 0, count);
                _Index = _Items.Count;
                return result;
            }

            public void Reset () {
                _Index = -1;
            }

            public Enumerator GetEnumerator () {
                return this;
            }

            IEnumerator<ItemInfo> IEnumerable<ItemInfo>.GetEnumerator () {
                return this;
            }

            IEnumerator IEnumerable.GetEnumerator () {
                return this;
            }

            public void Dispose () {
                _Items.Clear();
            }
        }

        public const float DefaultSectorSize = 256;

        public readonly float SectorSize;
        readonly Dictionary<Point, List<ItemInfo>> _Sectors = new Dictionary<Point, List<ItemInfo>>();
        readonly Dictionary<T, ItemInfo> _Items = new Dictionary<T, ItemInfo>(new ReferenceComparer<T>());

        public SpatialCollection ()
            : this(DefaultSectorSize) {
        }

        public SpatialCollection (float sectorSize) {
            SectorSize = sectorSize;
        }

        public int Count {
            get { return _Items.Count; }
        }

        public Point GetIndexFromPoint (Vector2 point) {
            return new Point((int)Math.Floor(point.X / SectorSize), (int)Math.Floor(point.Y / SectorSize));
        }

        void Link (ItemInfo info, bool add) {
            for (int y = info.MinSector.Y; y <= info.MaxSector.Y; y++)
                for (int x = info.MinSector.X; x <= info.MaxSector.X; x++) {
                    var key = new Point(x, y);
                    List<ItemInfo> sector;
                    if (add) {
                        if (!_Sectors.TryGetValue(key, out sector))
                            _Sectors[key] = sector = new List<ItemInfo>();
                        sector.Add(info);
                    } else if (_Sectors.TryGetValue(key, out sector)) {
                        sector.Remove(info);
                        if (sector.Count == 0)
                            _Sectors.Remove(key);
                    }
                }
        }

        void Place (ItemInfo info) {
            info.Bounds = info.Item.Bounds;
            info.MinSector = GetIndexFromPoint(info.Bounds.TopLeft);
            info.MaxSector = GetIndexFromPoint(info.Bounds.BottomRight);
        }

        public void Add (T item) {
            var info = new ItemInfo { Item = item };
            Place(info);
            _Items.Add(item, info);
            Link(info, true);
        }

        public bool Remove (T item) {
            ItemInfo info;
            if (!_Items.TryGetValue(item, out info))
                return false;
            _Items.Remove(item);
            Link(info, false);
            return true;
        }

        // Re-reads the item's Bounds; an item not in the collection is left out.
        public void UpdateItemBounds (T item) {
            ItemInfo info;
            if (!_Items.TryGetValue(item, out info))
                return;
            Point oldMin = info.MinSector, oldMax = info.MaxSector;
            Place(info);
            if ((oldMin == info.MinSector) && (oldMax == info.MaxSector))
                return;
            Point newMin = info.MinSector, newMax = info.MaxSector;
            info.MinSector = oldMin;
            info.MaxSector = oldMax;
            Link(info, false);
            info.MinSector = newMin;
            info.MaxSector = newMax;
            Link(info, true);
        }

        public void Clear () {
            _Items.Clear();
            _Sectors.Clear();
        }

        // Every item in a sector the bounds touch, each once; allowDuplicates is accepted for callers that do not mind repeats.
        public Enumerator GetItemsFromBounds (Bounds bounds, bool allowDuplicates = false) {
            return GetItemsFromSectors(GetIndexFromPoint(bounds.TopLeft), GetIndexFromPoint(bounds.BottomRight));
        }

        // Every item in the sectors from first to last (inclusive), each once.
        public Enumerator GetItemsFromSectors (Point first, Point last) {
            var result = new List<ItemInfo>();
            if (((long)last.X - first.X + 1) * ((long)last.Y - first.Y + 1) > _Sectors.Count) {
                // Fewer sectors exist than the range covers: look at the sectors that exist.
                foreach (var kvp in _Sectors)
                    if ((kvp.Key.X >= first.X) && (kvp.Key.X <= last.X) && (kvp.Key.Y >= first.Y) && (kvp.Key.Y <= last.Y))
                        Collect(kvp.Key, kvp.Value, first, result);
            } else {
                for (int y = first.Y; y <= last.Y; y++)
                    for (int x = first.X; x <= last.X; x++) {
                        List<ItemInfo> sector;
                        var key = new Point(x, y);
                        if (_Sectors.TryGetValue(key, out sector))
                            Collect(key, sector, first, result);
                    }
            }
            return new Enumerator(result);
        }

        // An item is taken only in the first sector of the range that holds it, so it comes once.
        static void Collect (Point key, List<ItemInfo> sector, Point first, List<ItemInfo> result) {
            foreach (var info in sector)
                if ((key.X == Math.Max(info.MinSector.X, first.X)) && (key.Y == Math.Max(info.MinSector.Y, first.Y)))
                    result.Add(info);
        }

        // Enumerates a copy, so items may be added or removed meanwhile.
        public IEnumerator<T> GetEnumerator () {
            return new List<T>(_Items.Keys).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator () {
            return GetEnumerator();
        }
    }
}
