/*
 * Shows a paged text box as a game component whose behaviour is driven by three timestamps:
 * OpenedWhen, LastPageChange and ClosedWhen. Initialize stamps the open time and, for non-passive
 * messages, subscribes to input. FadeOut stamps the close time and unsubscribes. Update compares
 * the clock with these stamps to turn pages and, once the fade-out has run, calls Remove. Remove
 * drops the component, disposes it and runs OnClose. Draw derives its opacity from the same
 * stamps, so any change to how they are set changes both timing and fading.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LabyrinthModel;
using Labyrinth.Render;
using Squared.Game;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth {
    /// <summary>
    /// A text box showing one page at a time, fading in when shown and out when closed. Unless the
    /// style is Passive it takes all input except the fullscreen toggle, and Accept turns the page
    /// or, on the last page, closes it. Passive and AutoClose messages turn their pages every
    /// DisplayTime seconds; AutoClose also closes after the last page's DisplayTime. OnClose runs
    /// once, when the fade-out has ended and the message is gone.
    /// </summary>
    public class Message : DrawableGameComponent, IEventSource {
        public static Constant<float> DisplayTime = 3f;
        public static Constant<float> FadeInTime = 0.25f;
        public static Constant<float> FadeOutTime = 0.25f;
        public static Constant<float> Margin = 24;

        public readonly ExtendedString[] Pages;
        public readonly MessageStyle Style;
        public int ActivePage;

        /// <summary>
        /// Both are in Time.Seconds; the page timer in Update counts from LastPageChange.
        /// </summary>
        public float OpenedWhen, LastPageChange;
        /// <summary>
        /// Null while the message is open; once set, the message is closing and FadeOut returns
        /// early.
        /// </summary>
        public float? ClosedWhen;

        public Action OnClose;
        public bool HideWhenPaused;

        /// <summary>
        /// 0, 0 places the box at the top left of the viewport and 1, 1 at the bottom right.
        /// </summary>
        public Vector2 Alignment;

        /// <summary>
        /// _Subscribed lets FadeOut unsubscribe only if Initialize subscribed. _Removed makes
        /// Remove act once, so OnClose cannot run twice.
        /// </summary>
        private bool _Subscribed, _Removed;

        public Message (Game game, ExtendedString text, MessageStyle style)
            : this(game, new[] { text }, style) {
        }

        public Message (Game game, ExtendedString[] pages, MessageStyle style)
            : base(game) {
            Pages = pages;
            Style = style;
            DrawOrder = 999;
            Alignment = game.MessageAlignment;
        }

        public new Game Game {
            get {
                return (Game)base.Game;
            }
        }

        public bool IsPassive {
            get {
                // Style is tested as flags, so a message can be both Passive and AutoClose.
                return (Style & MessageStyle.Passive) == MessageStyle.Passive;
            }
        }

        public bool IsAutoClose {
            get {
                return (Style & MessageStyle.AutoClose) == MessageStyle.AutoClose;
            }
        }

        public override void Initialize () {
            // Setting both to the same instant starts the first page's display timer and the
            // fade-in together.
            OpenedWhen = LastPageChange = (float)Time.Seconds;

            // A message whose FadeOut was called before Initialize never subscribes.
            if (!IsPassive && !ClosedWhen.HasValue) {
                Game.InputControls.EventBus.Subscribe(null, null, EventListener);
                _Subscribed = true;
            }

            base.Initialize();
        }

        /// <summary>
        /// Starts the fade-out; the message stops taking input at once. Calling it again does
        /// nothing.
        /// </summary>
        public void FadeOut () {
            if (ClosedWhen.HasValue)
                return;

            ClosedWhen = (float)Time.Seconds;

            if (_Subscribed) {
                Game.InputControls.EventBus.Unsubscribe(null, null, EventListener);
                _Subscribed = false;
            }
        }

        public void NextPage () {
            // With 3 pages, ActivePage 0 and 1 advance; on page 2 the message fades out and
            // broadcasts Close instead.
            if (ActivePage < (Pages.Length - 1)) {
                ActivePage += 1;
                LastPageChange = (float)Time.Seconds;
                Game.EventBus.Broadcast(this, "NextPage");
            } else {
                FadeOut();
                Game.EventBus.Broadcast(this, "Close");
            }
        }

        protected void Remove () {
            if (_Removed)
                return;
            _Removed = true;

            // The component is removed and disposed before OnClose runs.
            Enabled = false;
            Game.Components.Remove(this);
            Dispose();

            if (OnClose != null)
                OnClose();
        }

        protected void EventListener (EventInfo e) {
            if (e.Source == Game.InputControls.ToggleFullscreen)
                return;

            // Consuming every other event keeps input from reaching listeners behind the message
            // while it is shown.
            e.Consume();

            if ((e.Type == "Press") && (e.Source == Game.InputControls.Accept))
                NextPage();
        }

        public override void Update (GameTime gameTime) {
            var now = (float)Time.Seconds;

            if (ClosedWhen.HasValue) {
                // With ClosedWhen at 10 and FadeOutTime 0.25, the first Update after 10.25 removes
                // the message.
                if (now > ClosedWhen.Value + FadeOutTime)
                    Remove();
            } else if ((IsPassive || IsAutoClose) && (now > LastPageChange + DisplayTime)) {
                // A passive message without AutoClose stays on its last page until FadeOut.
                if (IsAutoClose || (ActivePage < (Pages.Length - 1)))
                    NextPage();
            }

            base.Update(gameTime);
        }

        public override void Draw (GameTime gameTime) {
            if (HideWhenPaused && Game.Paused)
                return;

            var now = (float)Time.Seconds;
            float opacity;

            // 0.05 s into a 0.25 s fade-out gives 1 - 0.2 = 0.8; 0.1 s after opening gives 0.4 on
            // the way in.
            if (ClosedWhen.HasValue)
                opacity = 1.0f - ((now - ClosedWhen.Value) / FadeOutTime);
            else
                opacity = (now - OpenedWhen) / FadeInTime;

            // The clamp holds opacity at 1 once the fade-in ends and at 0 after the fade-out.
            opacity = MathHelper.Clamp(opacity, 0, 1);

            var margin = new Vector2(Margin, Margin);

            using (var ms = Pages[ActivePage].Measure(Game, new TextDrawParams(new Color(1, 1, 1, opacity), 1f))) {
                // A 200 by 40 page with Margin 24 gives a 248 by 88 box.
                var boxSize = ms.TotalSize + (margin * 2);
                // Alignment scales the space left around the box, and rounding places it on whole
                // pixels.
                var position = (new Vector2(Game.ViewportWidth, Game.ViewportHeight) - boxSize) * Alignment;
                position = new Vector2((float)Math.Round(position.X), (float)Math.Round(position.Y));
                var textPosition = position + margin;

                // Layers 4003, 4004 and 4005 draw the box first, then images, then text on top.
                using (var pb = Game.BeginPrimitiveBatch(false, 4003, BlendModes.Alpha))
                using (var bb = Game.BeginBitmapBatch(false, 4004, BlendModes.AlphaPremultiplied))
                using (var sb = Game.BeginStringBatch(4005)) {
                    Primitives.FilledBorderedBox(
                        pb, position, position + boxSize,
                        new Color(0f, 0f, 0f, (float)Menu.BackgroundOpacity * opacity), new Color(0, 0, 0, 0),
                        (float)Menu.BorderSize
                    );

                    Pages[ActivePage].Draw(
                        new Bounds(textPosition, textPosition + ms.TotalSize), null, sb, bb, ms
                    );
                }
            }

            // The legend is shown only while the message still takes input, and it switches on the
            // last page.
            if (!IsPassive && !ClosedWhen.HasValue && Game.InputControls.Available)
                Game.DrawInputOverlay(
                    (ActivePage >= Pages.Length - 1) ? "Legend_Dialogue_LastPage" : "Legend_Dialogue"
                );

            base.Draw(gameTime);
        }

        public override string ToString () {
            return "Message";
        }

        string IEventSource.CategoryName {
            get {
                return "Message";
            }
        }
    }
}
