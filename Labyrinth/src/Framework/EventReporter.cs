/*
 * Sends gameplay events in batches to a JSON stats service from a background thread. NotifyEvent
 * timestamps each event in milliseconds, queues it and also passes it straight to the achievement
 * tracker. ReporterTask runs on a private TaskScheduler that ThreadFunc steps once Initialize
 * starts the thread. It creates a player if no ID was given and begins a session. It then waits
 * for an event, sleeps BatchDelay to let more gather, and posts batches of at most BatchSize,
 * keeping unsent events after a failure. WaitAndDispose requests exit so the task can drain the
 * queue and end the session before Dispose tears down the scheduler.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Squared.Game;
using Squared.Task;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth.Framework {
    public class EventReporter : IDisposable {
        /// <summary>
        /// Base address comes from the StatsServiceRoot app setting, falling back to the built-in
        /// default; each service name is appended to it.
        /// </summary>
        public readonly string ServiceRoot = System.Configuration.ConfigurationManager.AppSettings["StatsServiceRoot"] ?? "http://inferus-data.example/svc/";
        public readonly string NotifyServiceName = "event/notify_batch";
        public readonly string CreateServiceName = "player/create_new";
        public readonly string BeginSessionServiceName = "session/begin";
        public readonly string EndSessionServiceName = "session/end";

        public readonly AchievementTracker AchievementTracker;
        public readonly ITimeProvider      TimeProvider;
        public readonly TaskScheduler      Scheduler;

        /// <summary>
        /// May be supplied by the caller or filled in by CreatePlayer; SessionId is set by
        /// BeginSession. Later requests read them through .Value, so they must be set by then.
        /// </summary>
        public int?  PlayerId;
        public string PlayerSecret;
        public int?  SessionId;

        public class BatchResponse {
            public bool Success;
            public int  EventsStored;
        }

        public class CreateResponse {
            public bool Success;
            public int PlayerId;
            public string PlayerSecret;
        }

        public class BeginSessionResponse {
            public bool Success;
            public int SessionId;
        }

        public class EndSessionResponse {
            public bool Success;
        }

        public class BeginSessionRequest {
            public int PlayerId;
        }

        public class EndSessionRequest {
            public int PlayerId;
            public int SessionId;
        }

        public class EventBatch {
            public int PlayerId;
            public int SessionId;
            public List<Event> Events;
        }

        public class Event {
            public string      Type;
            /// <summary>
            /// Milliseconds from TimeProvider.Seconds at enqueue time, floored and cast to int.
            /// </summary>
            public int          Time;
            public object      Data;
        }

        /// <summary>
        /// BatchDelay is the pause after an event arrives, letting more gather before a post;
        /// SequentialBatchDelay is the pause between follow-up batches while events remain.
        /// </summary>
        public readonly float BatchDelay = 75.0f;
        public readonly float SequentialBatchDelay = 1.0f;
        public readonly int BatchSize = 8;

        public event EventHandler PlayerCreated;
        public event EventHandler NotifySucceeded;
        public event EventHandler NotifyFailed;

        protected BlockingQueue<Event>  _EventQueue = new BlockingQueue<Event>();
        protected SignalFuture          _RequestExit = new SignalFuture();

        protected Thread _ReporterThread;
        protected IFuture _ReporterFuture;
        protected IFuture _PendingSleep;

        /// <summary>
        /// _Running keeps ThreadFunc looping and is cleared only when ReporterTask finishes. Both
        /// flags are volatile because different threads read and write them.
        /// </summary>
        protected volatile bool _Running = true;
        protected volatile bool _Disposed = false;

        protected JsonService _NotifyService;
        protected JsonService _CreatePlayerService;
        protected JsonService _BeginSessionService;
        protected JsonService _EndSessionService;

        public EventReporter (int? playerId, string playerSecret, ITimeProvider timeProvider, AchievementTracker tracker) {
            PlayerId = playerId;
            PlayerSecret = playerSecret;
            TimeProvider = timeProvider;

            AchievementTracker = tracker;

            _NotifyService = new JsonService(ServiceRoot + NotifyServiceName);
            _CreatePlayerService = new JsonService(ServiceRoot + CreateServiceName);
            _BeginSessionService = new JsonService(ServiceRoot + BeginSessionServiceName);
            _EndSessionService = new JsonService(ServiceRoot + EndSessionServiceName);

            Scheduler = new TaskScheduler();
            // The task is handed to the scheduler here, but ThreadFunc only starts stepping the
            // scheduler after Initialize starts the thread.
            _ReporterFuture = Scheduler.Start(ReporterTask());
            _ReporterThread = new Thread(ThreadFunc);
            _ReporterThread.IsBackground = true;
        }

        public void Initialize () {
            _ReporterThread.Start();
        }

        protected void ThreadFunc () {
            while (_Running) {
                // Blocks until the scheduler has work, so the thread waits instead of spinning
                // between events.
                Scheduler.WaitForWorkItems();
                Scheduler.Step();
            }
        }

        public void NotifyEvent (string type, object data) {
            _EventQueue.Enqueue(new Event {
                Type = type,
                Time = (int)Math.Floor(TimeProvider.Seconds * 1000),
                Data = data
            });

            // The tracker sees the event immediately on the caller's thread, whether or not the
            // report is ever sent.
            AchievementTracker.NotifyEvent(type, data);
        }

        public IEnumerator<object> CreatePlayer () {
            Future<CreateResponse> createFuture;

            yield return (_CreatePlayerService.Get<CreateResponse>()).Run(out createFuture);

            // On failure PlayerId stays null, and ReporterTask checks that to give up.
            if (!createFuture.Failed) {
                PlayerId = createFuture.Result.PlayerId;
                PlayerSecret = createFuture.Result.PlayerSecret;

                if (PlayerCreated != null)
                    PlayerCreated(this, EventArgs.Empty);
            }
        }

        public IEnumerator<object> BeginSession () {
            Future<BeginSessionResponse> beginFuture;

            yield return (_BeginSessionService.Post<BeginSessionResponse>(new BeginSessionRequest { PlayerId = PlayerId.Value })).Run(out beginFuture);

            if (!beginFuture.Failed)
                SessionId = beginFuture.Result.SessionId;
        }

        public IEnumerator<object> EndSession () {
            yield return _EndSessionService.Post<EndSessionResponse>(new EndSessionRequest { PlayerId = PlayerId.Value, SessionId = SessionId.Value });
        }

        protected IEnumerator<object> ReporterTask () {
            List<Event> eventsToSend = new List<Event>();

            var sleep = new Sleep(BatchDelay);
            var sequentialSleep = new Sleep(SequentialBatchDelay);

            // Without a player or a session the task ends and no events are ever sent, although
            // NotifyEvent keeps queuing them.
            if (!PlayerId.HasValue) {
                yield return CreatePlayer();

                if (!PlayerId.HasValue) {
                    Console.WriteLine("Unable to select a player ID.");
                    yield break;
                }
            }

            yield return BeginSession();

            if (!SessionId.HasValue) {
                Console.WriteLine("Unable to begin session.");
                yield break;
            }

            Future<Event> dequeueFuture = null;

            while (true) {
                // Leaves only when exit has been requested and the queue is empty.
                if (_RequestExit.Completed && _EventQueue.Count <= 0)
                    break;

                if (eventsToSend.Count == 0) {
                    // Event processing phase #1. An exit request ends the wait for the next event.
                    dequeueFuture = _EventQueue.Dequeue();
                    // When exit is requested, the pending dequeue is disposed to wake this wait.
                    // The Disposed check then loops back to the exit test instead of reading a
                    // result that doesn't exist.
                    _RequestExit.RegisterOnComplete((_) => dequeueFuture.Dispose());
                    yield return dequeueFuture;
                    if (dequeueFuture.Disposed)
                        continue;

                    eventsToSend.Add(dequeueFuture.Result);
                }

                // Throttling phase
                _PendingSleep = Scheduler.Start(sleep);
                // Kept in _PendingSleep so WaitAndDispose can complete it early and skip the
                // throttle delay.
                yield return _PendingSleep;

                while (_EventQueue.Count > 0 || eventsToSend.Count > 0) {
                    // Event processing phase #2
                    while (_EventQueue.Count > 0) {
                        // Caps each batch at BatchSize. With 20 events arriving together, batches
                        // of 8, 8 and 4 are posted, separated by SequentialBatchDelay.
                        if (eventsToSend.Count >= BatchSize)
                            break;

                        yield return (dequeueFuture = _EventQueue.Dequeue());

                        eventsToSend.Add(dequeueFuture.Result);
                    }

                    // Event notification phase
                    Future<BatchResponse> responseFuture;

                    yield return (_NotifyService.Post<BatchResponse>(
                        new EventBatch {
                            PlayerId = PlayerId.Value,
                            SessionId = SessionId.Value,
                            Events = eventsToSend
                        }
                    )).Run(out responseFuture);

                    if (responseFuture.Failed) {
                        if (NotifyFailed != null)
                            NotifyFailed(this, EventArgs.Empty);

                        // Breaking leaves the list intact. Because the list is non-empty, the
                        // outer loop skips phase #1 and retries after another BatchDelay.
                        Console.WriteLine("Event report failed: {0}", responseFuture.Error.ToString());
                        // Retain events and try to send again later
                        break;
                    } else {
                        if (NotifySucceeded != null)
                            NotifySucceeded(this, EventArgs.Empty);

                        Console.WriteLine("Reported {0} event(s)", responseFuture.Result.EventsStored);
                    }

                    // Removes only as many events from the front as the server reports stored; any
                    // remainder is sent again with the next batch.
                    eventsToSend.RemoveRange(0, responseFuture.Result.EventsStored);

                    yield return sequentialSleep;
                }
            }

            yield return EndSession();

            // Lets ThreadFunc's loop end once this step returns.
            _Running = false;
        }

        /// <summary>
        /// Waits up to the given timeout for the reporter task to finish, then destroys the scheduler and the reporter thread.
        /// </summary>
        public void WaitAndDispose (int millisecondsTimeout) {
            // A second call skips the signalling and waiting and goes straight to Dispose.
            if (!_Disposed) {
                _Disposed = true;

                if (_PendingSleep != null)
                    try {
                        // Ends the throttle sleep early; any exception from Complete is swallowed.
                        _PendingSleep.Complete();
                    } catch {
                    }

                _RequestExit.Complete();
                // Waits at most millisecondsTimeout for the task, including EndSession; after a
                // timeout, disposal proceeds anyway.
                _ReporterFuture.GetCompletionEvent().WaitOne(millisecondsTimeout);
            }

            Dispose();
        }

        public void Dispose () {
            _Disposed = true;
            _ReporterFuture.Dispose();
            Scheduler.Dispose();
            // Once the task has ended, the thread leaves its loop by itself; aborting it then could
            // land inside the task's last step. Only a thread still looping is aborted.
            if (_Running)
                _ReporterThread.Abort();
        }
    }
}
