/*
 * Shows a modal, paged text bubble over the game and retires itself after a fade-out. The
 * constructor subscribes to every input event, so the dialogue consumes input while it is open.
 * Accept moves through Pages with NextPage, and on the last page it closes. Cancel closes at once.
 * Close stamps ClosedWhen, and both Draw and Update read that stamp. Draw fades the bubble in from
 * OpenedWhen or out from ClosedWhen, and crossfades page text from LastPageChange. Update removes
 * and disposes the component once the fade-out has run its course.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LabyrinthModel;
using Labyrinth.Render;
using Squared.Game;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth
{
    public class Dialogue : DrawableGameComponent, IEventSource
    {
        /// <summary>
        /// Insets in pixels between the background image's edges and the clipped text area.
        /// </summary>
        public static Constant<float> MarginWidth = 60;
        public static Constant<float> MarginHeight = 60;

        /// <summary>
        /// Fade durations in seconds, measured against the Time.Seconds clock.
        /// </summary>
        public static Constant<float> FadeInTime = 0.33f;
        public static Constant<float> CrossfadeTime = 0.33f;
        public static Constant<float> FadeOutTime = 0.33f;

        public ExtendedString[] Pages;
        public int              ActivePage;

        public float      OpenedWhen;
        /// <summary>
        /// Null until the first page turn, so the first page draws at full text opacity with no
        /// crossfade.
        /// </summary>
        public float?     LastPageChange;
        /// <summary>
        /// Null while open; Close sets it, which starts the fade-out and later triggers removal in
        /// Update.
        /// </summary>
        public float?     ClosedWhen;

        public Action OnClose;

        /// <summary>
        /// Positions the bubble within the viewport using a normalized alignment vector.
        /// 0, 0 is top left and 1, 1 is bottom right.
        /// </summary>
        public Vector2 Alignment;

        public Dialogue (Game game, ExtendedString[] pages)
            : base(game)
        {
            Pages = pages;
            ActivePage = 0;
            DrawOrder = 999;
            OpenedWhen = (float)Time.Seconds;
            ClosedWhen = null;
            LastPageChange = null;

            Alignment = new Vector2(0.5f, 0.06f);

            // The null source and type filters receive every input event, which EventListener then
            // consumes; Close unsubscribes this same delegate.
            Game.InputControls.EventBus.Subscribe(null, null, EventListener);
        }

        public ExtendedString PreviousPageText {
            get {
                // On the first page there is no outgoing page, so Draw skips the crossfade.
                if (ActivePage > 0)
                    return Pages[ActivePage - 1];
                else
                    return null;
            }
        }

        public ExtendedString ActivePageText {
            get {
                // With an empty Pages array this throws IndexOutOfRangeException, so callers need
                // at least one page.
                return Pages[ActivePage];
            }
        }

        public new Game Game {
            get {
                return (Game)base.Game;
            }
        }

        public void Close () {
            // OnClose runs first, before the listener is removed and ClosedWhen is stamped.
            if (OnClose != null)
                OnClose();

            Game.InputControls.EventBus.Unsubscribe(null, null, EventListener);
            ClosedWhen = (float)Time.Seconds;

            // Closing always unpauses the game. Removal waits for Update, so the fade-out can
            // still be drawn.
            Game.Paused = false;
        }

        public void NextPage () {
            // With 3 pages, ActivePage 0 and 1 advance; at 2 the dialogue closes and broadcasts
            // "Close". Cancel calls Close directly, without that broadcast.
            if (ActivePage < (Pages.Length - 1)) {
                ActivePage += 1;
                LastPageChange = (float)Time.Seconds;
                Game.EventBus.Broadcast(this, "NextPage");
            } else {
                Close();
                Game.EventBus.Broadcast(this, "Close");
            }
        }

        protected void Remove () {
            Enabled = false;
            Game.Components.Remove(this);
            Dispose();
        }

        protected void EventListener (EventInfo e) {
            // Fullscreen toggling passes through unconsumed. Every other event stops here, so the
            // game behind gets no input.
            if (e.Source == Game.InputControls.ToggleFullscreen)
                return;

            e.Consume();

            if (e.Type == "Press") {
                if (e.Source == Game.InputControls.Accept)
                    NextPage();
                else if (e.Source == Game.InputControls.Cancel)
                    Close();
            }
        }

        public override void Update (GameTime gameTime) {
            var now = (float)Time.Seconds;

            // For example, a dialogue closed at 10.0 s is removed by the first Update after 10.33
            // s.
            if (ClosedWhen != null && now > ((float)ClosedWhen + (float)FadeOutTime)) {
                Remove();
            }

            base.Update(gameTime);
        }

        public override void Draw (GameTime gameTime) {
            var now = (float)Time.Seconds;
            var age = now;

            if (ClosedWhen != null)
                age -= ClosedWhen.Value;
            else
                age -= OpenedWhen;

            var dialogueBg = Game.HUDImages["dialogue_bg"];
            var dialogueBgSize = dialogueBg.Size.ToVec2();

            const float scale = 1;

            dialogueBgSize *= scale;

            // The free space times Alignment: with a 1280x720 viewport and an 800x200 image, the
            // free space is 480x520, giving (240, 31.2).
            var dialogueBgPosition = new Vector2(Game.ViewportWidth - dialogueBgSize.X, Game.ViewportHeight - dialogueBgSize.Y) * Alignment;

            var bounds = new Bounds(
                dialogueBgPosition,
                dialogueBgPosition + dialogueBgSize
            );

            float opacity;

            // At 0.165 s after opening, the lerp gives 0.5. Past the fade time the lerp
            // overshoots, which the clamp below corrects.
            if (ClosedWhen != null)
                opacity = MathHelper.Lerp(1.0f, 0.0f, age / (float)FadeOutTime);
            else
                opacity = MathHelper.Lerp(0.0f, 1.0f, age / (float)FadeInTime);

            opacity = MathHelper.Clamp(opacity, 0, 1);

            using (var pb = Game.BeginPrimitiveBatch(false, DrawLayers.Menus, BlendModes.Alpha))
            using (var bb = Game.BeginBitmapBatch(false, 4001, BlendModes.AlphaPremultiplied))
            using (var sb = Game.BeginStringBatch(4002)) {
                var dialogueBgCall = new BitmapDrawCall(
                    dialogueBg.Texture,
                    dialogueBgPosition,
                    dialogueBg.TextureRegion,
                    new Color(opacity, opacity, opacity, opacity)
                );

                dialogueBgCall.ScaleF = scale;
                dialogueBgCall.SortKey = -1;

                bb.Add(dialogueBgCall);

                // Negative expansion shrinks the bounds by the margins on each side, and the
                // scissor keeps text inside that inset.
                var textBounds = bounds.Expand(-MarginWidth * scale, -MarginHeight * scale);

                sb.SetScissorBounds(textBounds);

                float textOpacity = 1f;
                
                // At 0.1 s after a page turn this is about 0.3, so the new page shows at 30% and
                // the old page at 70%.
                if (LastPageChange != null)
                    textOpacity = MathHelper.Clamp((now - LastPageChange.Value) / CrossfadeTime, 0, 1);

                var textPosition = textBounds;
                var textColor = new Color(1, 1, 1, opacity * textOpacity);

                using (var ms = ActivePageText.Measure(
                    Game, new TextDrawParams(textColor, 1f)
                ))
                    ActivePageText.Draw(
                        textPosition, textBounds,
                        sb, bb, ms
                    );

                // The outgoing page uses the inverse alpha, until the crossfade finishes.
                if (LastPageChange != null && PreviousPageText != null && textOpacity < 1) {
                    textPosition = textBounds;
                    textColor = new Color(1, 1, 1, opacity * (1f - textOpacity));

                    // The previous page is laid out by its own measurement.
                    using (var ms = PreviousPageText.Measure(
                        Game, new TextDrawParams(textColor, 1f)
                    ))
                        PreviousPageText.Draw(
                            textPosition, textBounds,
                            sb, bb, ms
                        );
                }
            }

            // The control legend shows only while open, with a separate legend key on the last
            // page.
            if (Game.InputControls.Available && !ClosedWhen.HasValue)
                Game.DrawInputOverlay(
                    (ActivePage >= Pages.Length - 1) ? "Legend_Dialogue_LastPage" : "Legend_Dialogue"
                );

            base.Draw(gameTime);
        }

        public override string ToString () {
            return "Dialogue";
        }

        string IEventSource.CategoryName {
            get {
                return "Dialogue";
            }
        }
    }
}
