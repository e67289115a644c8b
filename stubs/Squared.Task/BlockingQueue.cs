// Stand-in for Squared.Task's BlockingQueue<T> (a queue whose Dequeue is a future).
using System;
using System.Collections.Generic;

namespace Squared.Task {
    public class BlockingQueue<T> {
        readonly Queue<T> _Items = new Queue<T>();
        readonly Queue<Future<T>> _Waiting = new Queue<Future<T>>();

        // The number of items queued and not yet handed out.
        public int Count {
            get { lock (_Items) return _Items.Count; }
        }

        // Hands the item to the oldest waiting Dequeue, else keeps it.
        public void Enqueue (T item) {
            Future<T> waiting = null;
            lock (_Items) {
                while ((waiting == null) && (_Waiting.Count > 0)) {
                    waiting = _Waiting.Dequeue();
                    if (waiting.Disposed)
                        waiting = null;
                }
                if (waiting == null)
                    _Items.Enqueue(item);
            }
            if (waiting != null)
                waiting.SetResult(item, null);
        }

        // Completes at once when an item is queued, else when the next one arrives.
        public Future<T> Dequeue () {
            var f = new Future<T>();
            lock (_Items) {
                if (_Items.Count == 0) {
                    _Waiting.Enqueue(f);
                    return f;
                }
                f.SetResult(_Items.Dequeue(), null);
            }
            return f;
        }
    }
}
