// Stand-in for Squared.Task's futures (IFuture, Future<T>, Future, SignalFuture and their exceptions).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Squared.Task {
    public delegate void OnComplete (IFuture future);
    public delegate void OnDispose (IFuture future);

    public interface IFuture : IDisposable {
        bool Completed { get; }
        bool Failed { get; }
        bool Disposed { get; }
        Exception Error { get; }
        object Result { get; }
        void SetResult (object result, Exception error);
        void Complete ();
        void RegisterOnComplete (OnComplete handler);
        void RegisterOnDispose (OnDispose handler);
        ManualResetEvent GetCompletionEvent ();
    }

    // Thrown by Result when the future holds an error; the error is the inner exception.
    public class FutureException : Exception {
        public FutureException (string message, Exception inner) : base(message, inner) {
        }
    }

    // Thrown when a completion or dispose handler throws.
    public class FutureHandlerException : Exception {
        public FutureHandlerException (string message, Exception inner) : base(message, inner) {
        }
    }

    public class Future<T> : IFuture {
        readonly object _Lock = new object();
        bool _Completed, _Disposed;
        T _Result;
        Exception _Error;
        List<OnComplete> _OnComplete;
        List<OnDispose> _OnDispose;
        ManualResetEvent _Event;

        public Future () {
        }

        public Future (T value) {
            SetResult(value, null);
        }

        public bool Completed {
            get { lock (_Lock) return _Completed; }
        }

        public bool Disposed {
            get { lock (_Lock) return _Disposed; }
        }

        public bool Failed {
            get { lock (_Lock) return _Completed && (_Error != null); }
        }

        public Exception Error {
            get { lock (_Lock) return _Error; }
        }

        public T Result {
            get {
                lock (_Lock) {
                    if (!_Completed)
                        throw new InvalidOperationException("Future has no result");
                    if (_Error != null)
                        throw new FutureException("Future's result was an error", _Error);
                    return _Result;
                }
            }
        }

        object IFuture.Result {
            get { return Result; }
        }

        public void SetResult (T result, Exception error) {
            if (!TrySetResult(result, error))
                throw new InvalidOperationException("Future already has a result");
        }

        void IFuture.SetResult (object result, Exception error) {
            SetResult((result == null) ? default(T) : (T)result, error);
        }

        // A disposed future ignores results; false means the future already had one.
        internal bool TrySetResult (T result, Exception error) {
            List<OnComplete> handlers;
            lock (_Lock) {
                if (_Disposed)
                    return true;
                if (_Completed)
                    return false;
                _Result = result;
                _Error = error;
                _Completed = true;
                handlers = _OnComplete;
                _OnComplete = null;
                _OnDispose = null;
                if (_Event != null)
                    _Event.Set();
            }
            if (handlers != null)
                foreach (var h in handlers)
                    Invoke(() => h(this));
            return true;
        }

        public void Complete () {
            SetResult(default(T), null);
        }

        public void Complete (T result) {
            SetResult(result, null);
        }

        static void Invoke (Action a) {
            try {
                a();
            } catch (Exception ex) {
                throw new FutureHandlerException("A future's handler threw", ex);
            }
        }

        // Runs at once if the future is already complete.
        public void RegisterOnComplete (OnComplete handler) {
            lock (_Lock) {
                if (!_Completed) {
                    if (!_Disposed)
                        (_OnComplete = _OnComplete ?? new List<OnComplete>()).Add(handler);
                    return;
                }
            }
            Invoke(() => handler(this));
        }

        // Runs if the future is disposed before it completes; at once if it already was.
        public void RegisterOnDispose (OnDispose handler) {
            lock (_Lock) {
                if (_Completed)
                    return;
                if (!_Disposed) {
                    (_OnDispose = _OnDispose ?? new List<OnDispose>()).Add(handler);
                    return;
                }
            }
            Invoke(() => handler(this));
        }

        public ManualResetEvent GetCompletionEvent () {
            lock (_Lock)
                return _Event = _Event ?? new ManualResetEvent(_Completed || _Disposed);
        }

        public void Dispose () {
            List<OnDispose> handlers;
            lock (_Lock) {
                if (_Completed || _Disposed)
                    return;
                _Disposed = true;
                handlers = _OnDispose;
                _OnDispose = null;
                _OnComplete = null;
                if (_Event != null)
                    _Event.Set();
            }
            if (handlers != null)
                foreach (var h in handlers)
                    Invoke(() => h(this));
        }

        // The work runs on a pool thread; the future gets its return value or the exception it threw.
        public static Future<U> RunInThread<U> (Func<U> fn) {
            var f = new Future<U>();
            ThreadPool.QueueUserWorkItem((_) => {
                U result;
                try {
                    result = fn();
                } catch (Exception ex) {
                    f.TrySetResult(default(U), ex);
                    return;
                }
                f.TrySetResult(result, null);
            });
            return f;
        }

        public static SignalFuture RunInThread (Action fn) {
            var f = new SignalFuture();
            ThreadPool.QueueUserWorkItem((_) => {
                try {
                    fn();
                } catch (Exception ex) {
                    f.TrySetResult(null, ex);
                    return;
                }
                f.TrySetResult(null, null);
            });
            return f;
        }

        public static Future<U> RunInThread<A, U> (Func<A, U> fn, A argument) {
            return RunInThread(() => fn(argument));
        }

        public static SignalFuture RunInThread<A> (Action<A> fn, A argument) {
            return RunInThread(() => fn(argument));
        }
    }

    public class Future : Future<object> {
        public Future () {
        }

        public Future (object value) : base(value) {
        }
    }

    // A future that carries no value, only that something happened.
    public class SignalFuture : Future {
        public SignalFuture () {
        }

        public SignalFuture (bool signaled) {
            if (signaled)
                Complete();
        }
    }
}
