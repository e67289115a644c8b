/*
 * Ties audio cues to event bus subscriptions so that sounds play when game or level events fire.
 * RebuildCueList parses each cue name that contains a colon into a source, an event type and an
 * optional context. It files a Binding in a tree of SourceEvents per source and TypeEvents per
 * event type. AttachEvents walks that tree and subscribes each TypeEvents on a given bus, and
 * DetachEvents disposes those subscriptions for that bus only. Initialize builds the tree,
 * attaches to the game bus, attaches to each newly loaded level, and on an audio reload tears
 * everything down and rebuilds it in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LabyrinthModel;
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth.Framework {
    public class AudioEventManager {
        protected class Binding {
            public readonly string               Context;
            public readonly AudioManager.CueToken Cue;

            /// <summary>
            /// Set when the cue name carries the Camera tag. Playback then ignores any anchor or
            /// emitter and uses the non-positional overload.
            /// </summary>
            public bool AttachToListener;

            public Binding (string context, AudioManager.CueToken cue) {
                Context = context;
                Cue = cue;
            }
        }

        /// <summary>
        /// Handles one event type from one source. It holds bindings keyed by trigger context and
        /// every live subscription it has made, across all buses.
        /// </summary>
        protected class TypeEvents {
            public readonly SourceEvents        SourceEvents;
            public readonly string              TypeName;
            public readonly string              Type;
            public Dictionary<string, Binding> Bindings = new Dictionary<string, Binding>();
            
            protected UnorderedList<EventSubscription> _Subscriptions = new UnorderedList<EventSubscription>();

            public TypeEvents (SourceEvents sourceEvents, string name) {
                SourceEvents = sourceEvents;
                TypeName = name;
                // The name <Any> becomes a null type for Subscribe; any other name is passed on as
                // the type unchanged.
                if (name == "<Any>")
                    Type = null;
                else
                    Type = name;
            }

            /// <summary>
            /// The binding stored under the reserved key &lt;Default&gt;, or null if there is none.
            /// It plays for matching events whatever their context.
            /// </summary>
            public Binding DefaultBinding {
                get {
                    Binding result = null;
                    Bindings.TryGetValue("<Default>", out result);
                    return result;
                }
                set {
                    Bindings["<Default>"] = value;
                }
            }

            /// <summary>
            /// The source is resolved on every call, so each bus subscribes against the object
            /// found at attach time. The handle is kept so that Unsubscribe can dispose it later.
            /// </summary>
            public void Subscribe (EventBus eventBus, Func<string, Object> nameResolver) {
                var actualSource = SourceEvents.ResolveSource(eventBus, nameResolver);
                _Subscriptions.Add(
                    eventBus.Subscribe(actualSource, Type, EventHandler)
                );
            }

            /// <summary>
            /// Disposes and removes only the subscriptions made on this bus, so game-bus and
            /// level-bus subscriptions sharing this list stay independent. Removal goes through the
            /// enumerator, so the list can shrink while it is being walked.
            /// </summary>
            public void Unsubscribe (EventBus eventBus, Func<string, Object> nameResolver) {
                using (var enumerator = _Subscriptions.GetEnumerator()) {
                    while (enumerator.MoveNext()) {
                        if (enumerator.Current.EventBus == eventBus) {
                            enumerator.Current.Dispose();
                            enumerator.RemoveCurrent();
                        }
                    }
                }
            }

            /// <summary>
            /// Picks the playback overload in this order: a listener-attached cue, then the Anchor
            /// of arguments implementing IHasAnchor, then the event source as an IAudioEmitter, and
            /// otherwise a plain play. A null binding plays nothing.
            /// </summary>
            protected void InnerEventHandler (EventInfo e, Binding binding) {
                if (binding == null)
                    return;

                var hasAnchor = e.Arguments as IHasAnchor;

                Vector2? pos = null;

                if (hasAnchor != null)
                    pos = hasAnchor.Anchor;

                var hasAudio = e.Source as IAudioEmitter;

                if (binding.AttachToListener) {
                    binding.Cue.AudioManager.PlayCue(binding.Cue.BankName, binding.Cue.CueName);
                } else if (pos != null) {
                    binding.Cue.AudioManager.PlayCue(binding.Cue.BankName, binding.Cue.CueName, pos.Value);
                } else if (hasAudio != null) {
                    binding.Cue.AudioManager.PlayCue(binding.Cue.BankName, binding.Cue.CueName, hasAudio);
                } else {
                    binding.Cue.AudioManager.PlayCue(binding.Cue.BankName, binding.Cue.CueName);
                }
            }

            /// <summary>
            /// The context is the string argument itself, or else the TriggerContext of arguments
            /// that carry one. A matching context binding plays, and the default binding plays
            /// after it as well, so an event that has both plays two cues.
            /// </summary>
            protected void EventHandler (EventInfo e) {
                var name = e.Arguments as string;
                var hasTriggerContext = e.Arguments as IHasTriggerContext;

                if ((name == null) && (hasTriggerContext != null))
                    name = hasTriggerContext.TriggerContext;

                Binding binding;

                if ((name != null) && Bindings.TryGetValue(name, out binding)) {
                    InnerEventHandler(e, binding);
                }

                InnerEventHandler(e, DefaultBinding);
            }
        }

        protected class SourceEvents {
            public readonly AudioEventManager                 EventManager;
            public readonly string                 SourceName;
            public Dictionary<string, TypeEvents> TypeEvents = new Dictionary<string, TypeEvents>();

            public SourceEvents (AudioEventManager eventManager, string name) {
                EventManager = eventManager;
                SourceName = name;
            }
            
            /// <summary>
            /// &lt;Any&gt; gives null. A name in angle brackets such as &lt;Monsters&gt; looks up
            /// bus category Monsters. Any other name goes to Game.FindNamedObject. When no object
            /// is found, a fresh object is returned, so the subscription is still made but no
            /// publisher holds that object as a source.
            /// </summary>
            public Object ResolveSource (EventBus eventBus, Func<string, Object> nameResolver) {
                if (SourceName == "<Any>")
                    return null;

                if (SourceName.StartsWith("<") && SourceName.EndsWith(">")) {
                    string categoryName = SourceName.Substring(1, SourceName.Length - 2);

                    return eventBus.Categories[categoryName];
                }

                var result = EventManager.Game.FindNamedObject(SourceName);
                if (result == null)
                    return new object();
                else
                    return result;
            }

            public void Subscribe (EventBus eventBus, Func<string, Object> nameResolver) {
                foreach (var typeEvents in TypeEvents.Values)
                    typeEvents.Subscribe(eventBus, nameResolver);
            }

            public void Unsubscribe (EventBus eventBus, Func<string, Object> nameResolver) {
                foreach (var typeEvents in TypeEvents.Values)
                    typeEvents.Unsubscribe(eventBus, nameResolver);
            }
        }

        public readonly Game Game;

        protected Dictionary<string, SourceEvents> _SourceEvents = new Dictionary<string, SourceEvents>();

        protected EventSubscription _LevelUnloadSubscription;
        protected EventSubscription _LevelLoadSubscription;

        public AudioEventManager (Game game) {
            Game = game;
        }

        /// <summary>
        /// RebuildCueList must run before AttachEvents, because attaching walks the tree that it
        /// fills.
        /// </summary>
        public void Initialize () {
            RebuildCueList();

            AttachEvents(Game.EventBus, Game.FindNamedObject);
            _LevelLoadSubscription = Game.EventBus.Subscribe(
                Game, "LevelLoaded",
                (e) => AttachToLevel(e.Arguments as RuntimeLevel)
            );

            Game.EventBus.Subscribe(
                Game, "AudioReloaded",
                (e) => {
                    // Detaching first disposes the subscriptions held by the existing TypeEvents.
                    // RebuildCueList keeps those objects and adds to them, so reattaching without
                    // this step would stack duplicate subscriptions.
                    DetachEvents(Game.EventBus, Game.FindNamedObject);
                    DetachFromLevel(Game.RuntimeLevel);
                    RebuildCueList();
                    AttachEvents(Game.EventBus, Game.FindNamedObject);
                    AttachToLevel(Game.RuntimeLevel);
                }
            );
        }

        public void RebuildCueList () {
            var tagMatcher = new Regex(@"\@([A-Za-z0-9:=._,]*)");

            foreach (var key in Game.Audio.Cues.Keys) {
                // Names without a colon are plain cues and get no binding.
                if (!key.Contains(':'))
                    continue;

                var values = key.Split(':');

                var sourceMask = values[0];
                var eventMask = values[1];
                string bindingContextMask = null;
                if (values.Length > 2)
                    bindingContextMask = values[2];

                string[] tags = null;
                // Tags come from the context part when one exists, otherwise from the event part.
                // That mask is then cut back to the text ahead of the tags and trimmed.
                if ((bindingContextMask != null) && bindingContextMask.Contains("@")) {
                    tags = (from tag in tagMatcher.Matches(bindingContextMask).Cast<Match>()
                            select tag.Groups[1].Value).ToArray();
                    bindingContextMask = bindingContextMask.Substring(0, bindingContextMask.IndexOf("@") - 1).Trim();
                } else if (eventMask.Contains("@")) {
                    tags = (from tag in tagMatcher.Matches(eventMask).Cast<Match>()
                            select tag.Groups[1].Value).ToArray();
                    eventMask = eventMask.Substring(0, eventMask.IndexOf("@") - 1).Trim();
                }

                var binding = new Binding(bindingContextMask, Game.Audio.Cues[key]);

                SourceEvents sourceEvents;
                if (!_SourceEvents.TryGetValue(sourceMask, out sourceEvents)) {
                    sourceEvents = new SourceEvents(this, sourceMask);
                    _SourceEvents[sourceMask] = sourceEvents;
                }

                TypeEvents typeEvents;
                if (!sourceEvents.TypeEvents.TryGetValue(eventMask, out typeEvents)) {
                    typeEvents = new TypeEvents(sourceEvents, eventMask);
                    sourceEvents.TypeEvents[eventMask] = typeEvents;
                }

                if (tags != null) {
                    binding.AttachToListener = tags.Contains("Camera");
                }

                // With no context the binding becomes the default; otherwise it is keyed by its
                // context text.
                if (bindingContextMask == null) {
                    typeEvents.DefaultBinding = binding;
                } else {
                    typeEvents.Bindings[bindingContextMask] = binding;
                }
            }
        }

        /// <summary>
        /// A null level is ignored. The level's objects are looked up on its own bus, and the
        /// level's Unloaded event detaches it again.
        /// </summary>
        protected void AttachToLevel (RuntimeLevel level) {
            if (level == null)
                return;
            
            AttachEvents(level.EventBus, level.Level.GetObjectByName);
            _LevelUnloadSubscription = level.EventBus.Subscribe(
                level, "Unloaded", (e) => DetachFromLevel(level)
            );
        }

        /// <summary>
        /// Disposes the unload subscription only when that subscription has a bus.
        /// </summary>
        protected void DetachFromLevel (RuntimeLevel level) {
            if (level == null)
                return;

            DetachEvents(level.EventBus, level.Level.GetObjectByName);
            
            if (_LevelUnloadSubscription.EventBus != null)
                _LevelUnloadSubscription.Dispose();
        }

        protected void AttachEvents (EventBus eventBus, Func<string, Object> nameResolver) {
            foreach (var sourceEvents in _SourceEvents.Values) {
                sourceEvents.Subscribe(eventBus, nameResolver);
            }
        }

        protected void DetachEvents (EventBus eventBus, Func<string, Object> nameResolver) {
            foreach (var sourceEvents in _SourceEvents.Values) {
                sourceEvents.Unsubscribe(eventBus, nameResolver);
            }
        }
    }
}
