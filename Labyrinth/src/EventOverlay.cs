/*
 * Keeps a capped, newest-first log of events from the game-wide and current-level event buses and
 * draws it as a translucent text panel near the top of the screen. It also draws fading rings or
 * boxes where each event's source or arguments sit in the world. Bus subscriptions exist only
 * while the overlay is shown: Show creates them, Hide disposes them, and the Visible setter routes
 * through these two. The constructor's "GameLoaded" subscription stays for the object's lifetime
 * and empties the log. Draw walks the log newest first, so the latest line sits at the bottom of
 * the panel and older lines stack upward until the panel top.
 */
using System;
using System.Collections.Generic;
using Labyrinth.Render;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Util.Event;

namespace Labyrinth {
    public class EventOverlay {
        /// <summary>
        /// MaxLogLength caps how many entries are stored, while LogLineCount only sizes the panel
        /// height, so entries past the tenth are kept but clipped when drawn.
        /// </summary>
        public const int    MaxLogLength        = 30;
        public const int    LogLineCount        = 10;
        public const float  EventFadeDuration   = 1.4f;

        /// <summary>
        /// Markers grow outward by EventExpandRate world units per second of age; EventPulseRadius
        /// is the ring thickness and the box border width.
        /// </summary>
        public const float  EventExpandRate = 25f;
        public const float  EventPulseRadius = 5f;

        public const float TextScale = 0.8f;

        /// <summary>
        /// Snapshot of one event taken when it arrives: the text reads "bus source:type arguments"
        /// and the locations are captured then, so markers stay where the objects were. For
        /// example, bus "L", a source named "Door", type "Opened" and null arguments give "L
        /// Door:Opened ".
        /// </summary>
        protected struct LogEntry {
            public readonly object  Source;
            public readonly string  Type;
            public readonly object  Arguments;
            public readonly string  Text;
            public readonly long    Time;

            public readonly Bounds? Location;
            public readonly Bounds? SecondaryLocation;

            public LogEntry (EventInfo e, long time, string busName) {
                Source = e.Source;
                Type = e.Type;
                Arguments = e.Arguments;
                Time = time;
                Text = String.Format("{3} {0}:{1} {2}", GetObjectName(Source), Type, GetObjectName(Arguments), busName);
                Location = GetObjectLocation(Source);
                SecondaryLocation = GetObjectLocation(Arguments);
            }
        }

        public readonly Game            Game;

        /// <summary>
        /// Created in Show and disposed in Unsubscribe; the level subscription is replaced when the
        /// current level unloads.
        /// </summary>
        protected EventSubscription     _LevelSubscription;
        protected EventSubscription     _GameSubscription;

        protected bool                  _Visible;
        /// <summary>
        /// New entries go to the front and trimming removes from the back, so the first node is the
        /// newest.
        /// </summary>
        protected LinkedList<LogEntry>  _EventLog = new LinkedList<LogEntry>();

        /// <summary>
        /// Draw uses three layers: the panel background at Layer + 1, markers at Layer and text at
        /// Layer + 2.
        /// </summary>
        public int                      Layer = 550;

        public EventOverlay (Game game) {
            Game = game;

            // Never disposed, so the log is cleared on a game load whether or not the overlay is
            // visible.
            game.EventBus.Subscribe(Game, "GameLoaded", OnGameLoaded);
        }

        /// <summary>
        /// Without a runtime level Show returns early and _Visible stays false. Both subscriptions
        /// pass no source or type filter, so EventHandler receives every event on the two buses.
        /// </summary>
        public void Show () {
            if (Game.RuntimeLevel == null)
                return;

            _Visible = true;
            SubscribeToLevel(Game.RuntimeLevel);
            _GameSubscription = Game.EventBus.Subscribe(null, null, EventHandler);
        }

        public void Hide () {
            _Visible = false;
            Unsubscribe();
        }

        /// <summary>
        /// Null gives an empty string; an INamedObject with a non-null Name gives that Name;
        /// anything else falls back to ToString.
        /// </summary>
        public static string GetObjectName (object obj) {
            if (obj == null)
                return "";

            string result = null;
            INamedObject named = obj as INamedObject;

            if (named != null)
                result = named.Name;

            if (result == null)
                result = obj.ToString();

            return result;
        }

        /// <summary>
        /// Checks run in order: IHasBounds wins over IHasAnchor, and an anchor, a bare Vector2 or a
        /// Bounds value becomes bounds. A point becomes zero-size bounds at that point; any other
        /// type gives null, meaning no marker is drawn.
        /// </summary>
        public static Bounds? GetObjectLocation (object obj) {
            if (obj == null)
                return null;

            var hasBounds = obj as IHasBounds;
            var hasAnchor = obj as IHasAnchor;

            if (hasBounds != null)
                return hasBounds.Bounds;
            else if (hasAnchor != null)
                return new Bounds(hasAnchor.Anchor, hasAnchor.Anchor);
            else if (obj is Bounds)
                return  (Bounds)obj;
            else if (obj is Vector2) {
                var v = (Vector2)obj;
                return new Bounds(v, v);
            } else
                return null;
        }
        
        protected void SubscribeToLevel (RuntimeLevel level) {
            _LevelSubscription = level.EventBus.Subscribe(null, null, EventHandler);
        }

        protected void Unsubscribe () {
            _LevelSubscription.Dispose();
            _GameSubscription.Dispose();
        }

        protected void OnGameLoaded (EventInfo e) {
            _EventLog.Clear();
        }

        /// <summary>
        /// Tags each entry with "G" for the game bus, "L" for the current level's bus, or "?"
        /// otherwise.
        /// </summary>
        protected void EventHandler (EventInfo e) {
            string busName = "?";

            if (e.Bus == Game.EventBus)
                busName = "G";
            else if (e.Bus == Game.RuntimeLevel.EventBus)
                busName = "L";

            // Trimming to below the cap before adding keeps the log at no more than MaxLogLength
            // entries.
            while (_EventLog.Count >= EventOverlay.MaxLogLength) {
                _EventLog.RemoveLast();
            }

            _EventLog.AddFirst(new LogEntry(e, Game.GameTime.Ticks, busName));

            // When a level unloads, the level subscription moves to the level passed as the event
            // arguments (none: the overlay hides); the game bus subscription stays.
            if (e.Source is RuntimeLevel && e.Type == "Unloaded") {
                _LevelSubscription.Dispose();
                if (e.Arguments == null)
                    Hide();
                else
                    SubscribeToLevel((RuntimeLevel)e.Arguments);
            }
        }

        /// <summary>
        /// Bounds whose diagonal is shorter than 3 units (squared length under 9) are drawn as an
        /// expanding ring; at 0.4 seconds its inner radius is 10 and its outer radius 15. Larger
        /// bounds are grown by the same 25-per-second amount on every side and drawn as a bordered
        /// box. The outer colour is the same RGB with zero alpha, so edges fade out.
        /// </summary>
        protected void DrawLocation (PrimitiveBatch<VertexPositionColor> primBatch, Bounds? boundsN, Color color, float elapsed) {
            var outerColor = new Color(color.R, color.G, color.B, (byte)0);

            if (boundsN.HasValue) {
                var bounds = boundsN.Value;
                if ((bounds.BottomRight - bounds.TopLeft).LengthSquared() < 9) {
                    Labyrinth.Render.Primitives.FilledRing(
                        primBatch, bounds.Center, 
                        EventExpandRate * elapsed, EventExpandRate * elapsed + EventPulseRadius, 
                        color, outerColor
                    );
                } else {
                    bounds = bounds.Expand(EventExpandRate * elapsed, EventExpandRate * elapsed);

                    Labyrinth.Render.Primitives.BorderedBox(
                        primBatch, bounds.TopLeft, bounds.BottomRight, 
                        color, outerColor, EventPulseRadius
                    );
                }
            }
        }

        public void Draw (Labyrinth.Render.Frame frame) {
            if (!_Visible)
                return;

            // The panel is 500 wide, and its height fits ten lines at the text scale plus 4; with
            // a line spacing of 20 that is 164. It is centred horizontally, 20 pixels from the
            // top.
            var logSize = new Vector2(500, Game.Font.LineSpacing * TextScale * LogLineCount + 4);
            var logPosition = new Vector2((Game.ViewportWidth - logSize.X) * 0.5f, 20);
            var bounds = new Bounds(logPosition, logPosition + logSize);

            using (var primBatch = Game.BeginPrimitiveBatch(false, Layer + 1, BlendModes.Alpha))
                primBatch.FilledBorderedBox(
                    bounds.TopLeft, bounds.BottomRight, 
                    new Color(0, 0, 0, 160), new Color(0, 0, 0, 0), 
                    8
                );

            using (var primBatch = Game.BeginPrimitiveBatch(true, Layer, BlendModes.Alpha))
            using (var strings = Game.BeginStringBatch(Layer + 2)) {
                var now = Game.GameTime.Ticks;
                // The first (newest) line starts one unscaled line spacing above the panel bottom,
                // and each later line moves up by its measured height.
                var textPosition = bounds.BottomLeft - new Vector2(0, Game.Font.LineSpacing);

                strings.SetScissorBounds(bounds);

                foreach (var entry in _EventLog) {
                    // Opacity drops linearly from 1 to 0 over EventFadeDuration; an entry 0.7
                    // seconds old has opacity 0.5.
                    var elapsed = (float)TimeSpan.FromTicks(now - entry.Time).TotalSeconds;
                    var opacity = 1.0f - MathHelper.Clamp(elapsed / EventFadeDuration, 0, 1);

                    if (opacity > 0) {
                        // A red marker at the arguments' location takes precedence; otherwise a
                        // green marker is drawn at the source.
                        if (entry.SecondaryLocation != null) {
                            DrawLocation(primBatch, entry.SecondaryLocation, new Color((byte)235, (byte)32, (byte)32, (byte)(opacity * 192)), elapsed);
                        } else {
                            DrawLocation(primBatch, entry.Location, new Color((byte)32, (byte)235, (byte)32, (byte)(opacity * 192)), elapsed);
                        }
                    }

                    // Alpha starts above 1 for fresh entries and settles at 0.5 once the marker
                    // has faded, so old lines stay readable.
                    var sds = new StringDrawCall(
                        entry.Text, 
                        textPosition, 
                        new Color(1f, 1f, 1f, 0.5f + opacity),
                        scale: TextScale
                    );

                    var lineSize = strings.Measure(ref sds);
                    // A line whose position is above the panel top is skipped, but the loop keeps
                    // going so older entries still get markers.
                    if (textPosition.Y >= bounds.TopLeft.Y) {
                        strings.Add(ref sds);
                        textPosition.Y -= lineSize.Y;
                    }
                }
            }
        }

        public bool Visible {
            get {
                return _Visible;
            }
            // Only a change of value calls Show or Hide, so repeated assignments don't subscribe
            // twice.
            set {
                if (value != _Visible) {
                    if (value)
                        Show();
                    else
                        Hide();
                }
            }
        }
    }
}
