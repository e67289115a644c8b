// Stand-in for Squared.Task's TaskScheduler, job queues and the values a task may yield.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Squared.Util;

namespace Squared.Task {
    public enum TaskExecutionPolicy {
        Default,
        // Disposing the task's future stops the task (true of every policy here).
        RunWhileFutureLives,
        // Nobody waits on the task, so its failure is thrown out of TaskScheduler.Step.
        RunAsBackgroundTask,
        RunWhilePaused,
        RunWhileFocusLost
    }

    // A value a task may yield, or Start; it completes the future when done.
    public interface ISchedulable {
        void Schedule (TaskScheduler scheduler, IFuture future);
    }

    public interface IJobQueue : IDisposable {
        void QueueWorkItem (Action item);
        void Step ();
        bool WaitForWorkItems (double timeoutSeconds);
    }

    public class TaskException : Exception {
        public TaskException (string message, Exception inner) : base(message, inner) {
        }
    }

    public static class JobQueue {
        // Queued work runs on the thread that calls Step; one Step stops taking work after maxStepDuration.
        public static IJobQueue ThreadSafe (TimeSpan? maxStepDuration = null) {
            return new ThreadSafeJobQueue(maxStepDuration);
        }

        // Queued work is posted to the WinForms message loop of the creating thread.
        public static IJobQueue WindowsMessageBased () {
            return new WindowsMessageJobQueue();
        }
    }

    class ThreadSafeJobQueue : IJobQueue {
        readonly Queue<Action> _Items = new Queue<Action>();
        readonly TimeSpan? _MaxStepDuration;

        public ThreadSafeJobQueue (TimeSpan? maxStepDuration) {
            _MaxStepDuration = maxStepDuration;
        }

        public void QueueWorkItem (Action item) {
            lock (_Items) {
                _Items.Enqueue(item);
                Monitor.PulseAll(_Items);
            }
        }

        public void Step () {
            var started = Stopwatch.StartNew();
            while (true) {
                Action item;
                lock (_Items) {
                    if (_Items.Count == 0)
                        return;
                    item = _Items.Dequeue();
                }
                item();
                if (_MaxStepDuration.HasValue && (started.Elapsed > _MaxStepDuration.Value))
                    return;
            }
        }

        public bool WaitForWorkItems (double timeoutSeconds) {
            lock (_Items) {
                if (_Items.Count == 0)
                    Monitor.Wait(_Items, (timeoutSeconds <= 0) ? Timeout.Infinite : (int)(timeoutSeconds * 1000));
                return _Items.Count > 0;
            }
        }

        public void Dispose () {
            lock (_Items)
                _Items.Clear();
        }
    }

    class WindowsMessageJobQueue : IJobQueue {
        readonly Control _Control = new Control();

        public WindowsMessageJobQueue () {
            var handle = _Control.Handle;
        }

        public void QueueWorkItem (Action item) {
            if (!_Control.IsDisposed)
                _Control.BeginInvoke(item);
        }

        public void Step () {
            Application.DoEvents();
        }

        public bool WaitForWorkItems (double timeoutSeconds) {
            return false;
        }

        public void Dispose () {
            _Control.Dispose();
        }
    }

    public class TaskScheduler : IDisposable {
        readonly IJobQueue _Queue;
        List<Action> _NextStep = new List<Action>();
        readonly HashSet<System.Threading.Timer> _Timers = new HashSet<System.Threading.Timer>();
        bool _Disposed;

        public TaskScheduler () : this(JobQueue.ThreadSafe()) {
        }

        public TaskScheduler (Func<IJobQueue> queueFactory) : this(queueFactory()) {
        }

        public TaskScheduler (IJobQueue queue) {
            _Queue = queue;
        }

        // The task begins at the next Step; the returned future gets its Result value or its error.
        public Future Start (IEnumerator<object> task, TaskExecutionPolicy policy = TaskExecutionPolicy.Default) {
            var f = new Future();
            Start(task, f, policy);
            return f;
        }

        public Future Start (ISchedulable schedulable) {
            var f = new Future();
            schedulable.Schedule(this, f);
            return f;
        }

        internal void Start (IEnumerator<object> task, IFuture future, TaskExecutionPolicy policy) {
            var thunk = new TaskThunk(this, task, future, policy);
            QueueWorkItem(thunk.Step);
        }

        public void QueueWorkItem (Action item) {
            if (!_Disposed)
                _Queue.QueueWorkItem(item);
        }

        internal void QueueNextStep (Action item) {
            lock (_Timers)
                _NextStep.Add(item);
        }

        // Completes the future at the given Time.Ticks, unless it was completed or disposed before.
        internal void CompleteAt (IFuture future, long ticks) {
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer((_) => {
                lock (_Timers)
                    _Timers.Remove(timer);
                timer.Dispose();
                if (!_Disposed)
                    QueueWorkItem(() => {
                        try {
                            future.Complete();
                        } catch (InvalidOperationException) {
                        }
                    });
            });
            lock (_Timers)
                _Timers.Add(timer);
            timer.Change(Math.Max(0, (ticks - Time.Ticks) / TimeSpan.TicksPerMillisecond), Timeout.Infinite);
        }

        // Runs the work queued so far, and the tasks that waited for this step, on the calling thread.
        public void Step () {
            List<Action> next;
            lock (_Timers) {
                next = _NextStep;
                _NextStep = new List<Action>();
            }
            foreach (var item in next)
                QueueWorkItem(item);
            _Queue.Step();
        }

        public bool WaitForWorkItems (double timeoutSeconds = 0) {
            lock (_Timers)
                if (_NextStep.Count > 0)
                    return true;
            return _Queue.WaitForWorkItems(timeoutSeconds);
        }

        // Steps until the future completes; returns its result (throwing its error).
        public object WaitFor (IFuture future) {
            while (!future.Completed && !future.Disposed && !_Disposed) {
                Step();
                if (!future.Completed)
                    WaitForWorkItems(0.01);
            }
            return future.Result;
        }

        public void Dispose () {
            _Disposed = true;
            lock (_Timers) {
                foreach (var t in _Timers)
                    t.Dispose();
                _Timers.Clear();
                _NextStep.Clear();
            }
            _Queue.Dispose();
        }
    }

    // Runs one coroutine: each yielded value decides when it resumes.
    class TaskThunk {
        readonly TaskScheduler Scheduler;
        readonly IEnumerator<object> Task;
        readonly IFuture Future;
        readonly TaskExecutionPolicy Policy;
        IFuture _WaitingOn;
        bool _FailWithWaited, _Done;

        public TaskThunk (TaskScheduler scheduler, IEnumerator<object> task, IFuture future, TaskExecutionPolicy policy) {
            Scheduler = scheduler;
            Task = task;
            Future = future;
            Policy = policy;
            future.RegisterOnDispose((_) => Scheduler.QueueWorkItem(Step));
        }

        public void Step () {
            if (_Done)
                return;
            if (Future.Disposed || Future.Completed) {
                End();
                return;
            }

            var waited = _WaitingOn;
            _WaitingOn = null;
            if ((waited != null) && _FailWithWaited && waited.Failed) {
                Fail(waited.Error);
                return;
            }

            object value;
            try {
                if (!Task.MoveNext()) {
                    End();
                    Future.Complete();
                    return;
                }
                value = Task.Current;
            } catch (Exception ex) {
                Fail(ex);
                return;
            }

            if ((value == null) || (value is WaitForNextStep)) {
                Scheduler.QueueNextStep(Step);
            } else if (value is Result) {
                End();
                try {
                    Future.SetResult(((Result)value).Value, null);
                } catch (InvalidCastException ex) {
                    Fail(ex);
                }
            } else {
                var sub = value as IEnumerator<object>;
                var f = value as IFuture;
                var s = value as ISchedulable;
                _FailWithWaited = (sub != null);
                if (sub != null) {
                    f = new Future();
                    Scheduler.Start(sub, f, TaskExecutionPolicy.Default);
                } else if (s != null) {
                    f = new Future();
                    s.Schedule(Scheduler, f);
                } else if (f == null) {
                    Fail(new InvalidOperationException("A task yielded an unsupported value: " + value));
                    return;
                }
                _WaitingOn = f;
                f.RegisterOnComplete((_) => Scheduler.QueueWorkItem(Step));
                f.RegisterOnDispose((_) => Scheduler.QueueWorkItem(Step));
            }
        }

        void End () {
            _Done = true;
            if (_FailWithWaited && (_WaitingOn != null))
                _WaitingOn.Dispose();
            Task.Dispose();
        }

        void Fail (Exception error) {
            try {
                End();
            } catch (Exception ex) {
                error = ex;
            }
            Future.SetResult(null, error);
            if (Policy == TaskExecutionPolicy.RunAsBackgroundTask)
                throw new TaskException("An unhandled error occurred in a background task", error);
        }
    }

    // Yielded by a task: resume at the next TaskScheduler.Step.
    public class WaitForNextStep {
    }

    // Yielded by a task: complete the task's future with Value and end the task.
    public class Result {
        public readonly object Value;

        public Result (object value) {
            Value = value;
        }
    }

    // Yielded by a task, or started: wait the given number of seconds.
    public class Sleep : ISchedulable {
        public readonly double Seconds;

        public Sleep (double seconds) {
            Seconds = seconds;
        }

        public void Schedule (TaskScheduler scheduler, IFuture future) {
            scheduler.CompleteAt(future, Time.Ticks + (long)(Seconds * Time.SecondInTicks));
        }
    }

    // Wait until Time.Ticks reaches the given value.
    public class SleepUntil : ISchedulable {
        public readonly long Until;

        public SleepUntil (long until) {
            Until = until;
        }

        public void Schedule (TaskScheduler scheduler, IFuture future) {
            scheduler.CompleteAt(future, Until);
        }
    }

    // Yielded by a task: start another task without waiting for it; the yield completes with its future.
    public class Start : ISchedulable {
        readonly IEnumerator<object> _Task;
        readonly TaskExecutionPolicy _Policy;

        public Start (IEnumerator<object> task, TaskExecutionPolicy policy = TaskExecutionPolicy.Default) {
            _Task = task;
            _Policy = policy;
        }

        public void Schedule (TaskScheduler scheduler, IFuture future) {
            future.SetResult(scheduler.Start(_Task, _Policy), null);
        }
    }
}
