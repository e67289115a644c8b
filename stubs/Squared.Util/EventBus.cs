// Stand-in for Squared.Util.Event (EventBus and its subscriptions, event info and categories).
using System;
using System.Collections.Generic;

namespace Squared.Util.Event {
    public delegate void EventSubscriber (EventInfo e);
    public delegate void TypedEventSubscriber<T> (EventInfo e, T arguments);

    public interface IEventSource {
        string CategoryName { get; }
    }

    // Subscribing with a category as the source hears every IEventSource whose CategoryName is Name.
    public class EventCategoryToken {
        public readonly string Name;

        public EventCategoryToken (string name) {
            Name = name;
        }
    }

    public class EventCategoryCollection {
        readonly Dictionary<string, EventCategoryToken> _Tokens = new Dictionary<string, EventCategoryToken>();

        public EventCategoryToken this[string name] {
            get {
                EventCategoryToken result;
                lock (_Tokens)
                    if (!_Tokens.TryGetValue(name, out result))
                        _Tokens[name] = result = new EventCategoryToken(name);
                return result;
            }
        }
    }

    public class EventInfo {
        public EventBus Bus { get; internal set; }
        public object Source { get; internal set; }
        public string Type { get; internal set; }
        public object Arguments { get; internal set; }
        internal bool IsConsumed { get; private set; }

        // Later subscribers do not hear a consumed event.
        public void Consume () {
            IsConsumed = true;
        }
    }

    public struct EventSubscription : IDisposable {
        public readonly EventBus EventBus;
        public readonly object Source;
        public readonly string Type;
        public readonly EventSubscriber Subscriber;

        public EventSubscription (EventBus bus, object source, string type, EventSubscriber subscriber) {
            EventBus = bus;
            Source = source;
            Type = type;
            Subscriber = subscriber;
        }

        public void Dispose () {
            if (EventBus != null)
                EventBus.Unsubscribe(Source, Type, Subscriber);
        }
    }

    // A null source or type subscribes to all. Delivery runs from the most specific key (source and type)
    // through the source's category to the wildcards; within a key, in order of subscription.
    public class EventBus {
        static readonly object AnySource = new object();
        public readonly EventCategoryCollection Categories = new EventCategoryCollection();
        readonly Dictionary<Tuple<object, string>, List<EventSubscriber>> _Subscribers =
            new Dictionary<Tuple<object, string>, List<EventSubscriber>>();

        static Tuple<object, string> Key (object source, string type) {
            return Tuple.Create(source ?? AnySource, type);
        }

        public EventSubscription Subscribe (object source, string type, EventSubscriber subscriber) {
            var key = Key(source, type);
            lock (_Subscribers) {
                List<EventSubscriber> list;
                if (!_Subscribers.TryGetValue(key, out list))
                    _Subscribers[key] = list = new List<EventSubscriber>();
                list.Add(subscriber);
            }
            return new EventSubscription(this, source, type, subscriber);
        }

        // The subscriber hears only events whose arguments are a T.
        public EventSubscription Subscribe<T> (object source, string type, TypedEventSubscriber<T> subscriber) {
            return Subscribe(source, type, (e) => {
                if (e.Arguments is T)
                    subscriber(e, (T)e.Arguments);
            });
        }

        public bool Unsubscribe (object source, string type, EventSubscriber subscriber) {
            lock (_Subscribers) {
                List<EventSubscriber> list;
                return _Subscribers.TryGetValue(Key(source, type), out list) && list.Remove(subscriber);
            }
        }

        public void Broadcast (object source, string type) {
            Broadcast(source, type, null);
        }

        public void Broadcast (object source, string type, object arguments) {
            var sources = new List<object> { source ?? AnySource };
            var es = source as IEventSource;
            if ((es != null) && (es.CategoryName != null))
                sources.Add(Categories[es.CategoryName]);
            if (source != null)
                sources.Add(AnySource);

            var handlers = new List<EventSubscriber>();
            lock (_Subscribers)
                foreach (var s in sources)
                    foreach (var t in new[] { type, null }) {
                        List<EventSubscriber> list;
                        if (_Subscribers.TryGetValue(Tuple.Create(s, t), out list))
                            handlers.AddRange(list);
                        if (type == null)
                            break;
                    }

            var info = new EventInfo { Bus = this, Source = source, Type = type, Arguments = arguments };
            foreach (var h in handlers) {
                h(info);
                if (info.IsConsumed)
                    break;
            }
        }
    }
}
