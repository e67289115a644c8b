// Stand-in for Squared.Task's EnumeratorExtensionMethods (running a task and keeping its future).
using System;
using System.Collections.Generic;

namespace Squared.Task {
    // Yielded by a task: run Task as a sub-task on the same scheduler and wait for it. Its result or
    // error goes to Future only, so the waiting task goes on even if it failed.
    public class RunToCompletion : ISchedulable {
        public readonly IEnumerator<object> Task;
        public readonly IFuture Future;

        public RunToCompletion (IEnumerator<object> task, IFuture future) {
            Task = task;
            Future = future;
        }

        public void Schedule (TaskScheduler scheduler, IFuture future) {
            Future.RegisterOnComplete((_) => future.Complete());
            Future.RegisterOnDispose((_) => future.Dispose());
            scheduler.Start(Task, Future, TaskExecutionPolicy.Default);
        }
    }

    public static class EnumeratorExtensionMethods {
        public static RunToCompletion Run<T> (this IEnumerator<object> task, out Future<T> future) {
            future = new Future<T>();
            return new RunToCompletion(task, future);
        }

        public static RunToCompletion Run (this IEnumerator<object> task, out Future future) {
            future = new Future();
            return new RunToCompletion(task, future);
        }
    }
}
