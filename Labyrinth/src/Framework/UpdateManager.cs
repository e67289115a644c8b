/*
 * Keeps objects updating only while they are near a live region. Each Update call first gathers
 * the objects inside the region into a scratch dictionary. It then updates every tracked entry,
 * removing each visible one from that dictionary. Next it adds and updates the wakeable newcomers
 * that remain, and finally clears the dictionary for the next call.
 */
using System;
using System.Collections.Generic;
using Squared.Game;
using Squared.Util;

namespace Labyrinth.Framework {
    public class UpdateManager<T>
        where T : class, IUpdateable, IHasBounds {

        public struct Entry {
            public readonly T Object;
            /// <summary>
            /// Calls left before a sleepable object that is outside the region is dropped.
            /// </summary>
            public int WakeCounter;

            public Entry (T obj, int wakeCounter) {
                Object = obj;
                WakeCounter = wakeCounter;
            }
        }

        public readonly SpatialCollection<T> Collection;
        public int SleepTimeout = 30;
        protected Dictionary<T, bool> _VisibleObjects = new Dictionary<T, bool>(new ReferenceComparer<T>());
        protected UnorderedList<Entry> _Entries = new UnorderedList<Entry>();

        public UpdateManager (SpatialCollection<T> collection) {
            Collection = collection;
        }

        public void Update (Bounds liveRegion) {
            using (var itemsInRegion = Collection.GetItemsFromBounds(liveRegion, true)) {
                while (itemsInRegion.MoveNext())
                    _VisibleObjects[itemsInRegion.Current.Item] = false;
            }

            Entry e = new Entry();
            using (var enumerator = _Entries.GetEnumerator()) {
                while (enumerator.GetNext(ref e)) {
                    // Remove both tests visibility and takes tracked objects out of the scratch
                    // set, so the loop below never adds them a second time.
                    if (!_VisibleObjects.Remove(e.Object)) {
                        var obj = e.Object;
                        if (obj.AllowSleep) {
                            int wc = --e.WakeCounter;
                            // With SleepTimeout 30, an object that leaves is still updated on the
                            // next 29 calls, then removed without an update on the 30th.
                            if (wc == 0) {
                                enumerator.RemoveCurrent();
                                continue;
                            }
                            enumerator.SetCurrent(ref e);
                        }
                    } else {
                        e.WakeCounter = SleepTimeout;
                        enumerator.SetCurrent(ref e);
                    }

                    var o = e.Object;
                    o.Update();
                }
            }

            foreach (var obj in _VisibleObjects.Keys) {
                if (!obj.AllowWake)
                    continue;

                _Entries.Add(new Entry(obj, SleepTimeout));
                obj.Update();
            }

            _VisibleObjects.Clear();
        }
    }
}
