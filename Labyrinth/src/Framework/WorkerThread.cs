/*
 * Calls to RequestWork, WaitForPendingWork and Dispose meet the worker on one lock, waking each
 * other with Monitor pulses over a shared count and a disposed flag.
 */
using System;
using System.Threading;

namespace Labyrinth.Framework {
    /// <summary>
    /// A background thread that runs its function once for each RequestWork. WaitForPendingWork
    /// blocks until every requested run has finished.
    /// </summary>
    public class WorkerThread : IDisposable {
        public object Tag;

        private readonly Action<WorkerThread> _Function;
        private readonly Thread _Thread;
        private readonly object _Lock = new object();
        /// <summary>
        /// Requests not yet finished: each RequestWork adds one and each finished run takes one
        /// away, so three requests made during a run cause three more runs.
        /// </summary>
        private int _Pending;
        private bool _Disposed;

        public WorkerThread (Action<WorkerThread> function, ThreadPriority priority) {
            _Function = function;
            _Thread = new Thread(ThreadFunc);
            _Thread.IsBackground = true;
            _Thread.Priority = priority;
            _Thread.Start();
        }

        public void RequestWork () {
            lock (_Lock) {
                _Pending += 1;
                Monitor.PulseAll(_Lock);
            }
        }

        public void WaitForPendingWork () {
            lock (_Lock)
                while (_Pending > 0)
                    Monitor.Wait(_Lock);
        }

        private void ThreadFunc () {
            while (true) {
                lock (_Lock) {
                    while ((_Pending == 0) && !_Disposed)
                        Monitor.Wait(_Lock);

                    // Work still pending at disposal is dropped, and waiters are released.
                    if (_Disposed) {
                        _Pending = 0;
                        Monitor.PulseAll(_Lock);
                        return;
                    }
                }

                // The function runs outside the lock so requests and waiters are not held up, and
                // the count drops in finally so waiters are woken even when the function throws.
                try {
                    _Function(this);
                } finally {
                    lock (_Lock) {
                        _Pending -= 1;
                        Monitor.PulseAll(_Lock);
                    }
                }
            }
        }

        /// <summary>
        /// Does not wait: a run already under way ends first, then the thread leaves.
        /// </summary>
        public void Dispose () {
            lock (_Lock) {
                _Disposed = true;
                Monitor.PulseAll(_Lock);
            }
        }
    }
}
