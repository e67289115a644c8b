/*
 * Shows a chapter-selection overlay that listens to the input event bus, moves a clamped selection
 * index, and fades its panels in and out over time. The constructor records the open time and
 * subscribes the listener. Accept leads to SelectChapter and then Close, and Cancel leads to Close
 * directly. Close unsubscribes from input, records ClosedWhen and unpauses the game, while the
 * component keeps drawing its fade-out. Update then removes and disposes the component once
 * FadeOutTime has passed. Draw works every opacity and slide offset from the seconds elapsed since
 * opening, closing or the last scroll.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using LabyrinthModel;
using Squared.Util;
using Squared.Util.Event;
using Squared.Game;
using Squared.Task;
using Labyrinth.Render;

namespace Labyrinth {
    public class ChapterSelector : DrawableGameComponent, IEventSource {
        public static Constant<float> MarginWidth = 60f;
        public static Constant<float> MarginHeight = 60f;
        public static Constant<float> FadeInTime = 0.33f;
        public static Constant<float> FadeOutTime = 0.33f;

        public ChapterInfo[] Chapters;
        public int SelectedChapter;
        public float OpenedWhen;
        /// <summary>
        /// Null while open; once set it switches Draw to the fade-out and starts the countdown that
        /// Update uses to remove the component.
        /// </summary>
        public float? ClosedWhen = null;
        public float? LastScroll = null;
        /// <summary>
        /// Sign of the last scroll that changed the selection (-1 or 1), used to pick which way the
        /// panels slide.
        /// </summary>
        public int LastScrollDirection = 0;
        public Action<ChapterInfo> OnChapterSelect;
        public Action OnClose;
        /// <summary>
        /// Fraction of the free viewport space placed before the panel on each axis. For example, a
        /// 1280-wide viewport and an 800-wide panel give X = (1280 - 800) * 0.5 = 240.
        /// </summary>
        public Vector2 Alignment = new Vector2(0.5f, 0.40f);

        public ChapterSelector (Game game, ChapterInfo[] chapters)
            : base(game) 
        {
            Chapters = chapters;
            SelectedChapter = 0;
            DrawOrder = 999;
            OpenedWhen = (float)Time.Seconds;

            Game.InputControls.EventBus.Subscribe(null, null, EventListener);
        }

        public new Game Game {
            get {
                return (Game)base.Game;
            }
        }

        public void Close () {
            // OnClose is called and "Closed" is broadcast only when a handler is set;
            // SelectChapter clears OnClose after a selection, so choosing a chapter does not also
            // report a cancel-style close.
            if (OnClose != null) {
                Game.EventBus.Broadcast(this, "Closed");
                OnClose();
            }

            // Stops this instance receiving input during its fade-out, although it stays in
            // Game.Components until Update calls Remove.
            Game.InputControls.EventBus.Unsubscribe(null, null, EventListener);
            ClosedWhen = (float)Time.Seconds;
            Game.Paused = false;
        }

        /// <summary>
        /// Disables the component, detaches it from the game and disposes it; Update calls this
        /// only after the fade-out time has passed.
        /// </summary>
        protected void Remove () {
            this.Enabled = false;
            Game.Components.Remove(this);
            this.Dispose();
        }

        protected void EventListener (EventInfo e) {
            // Every event that reaches the listener is marked consumed, whatever its type or
            // source.
            e.Consume();

            if (e.Type == "Press") {
                if (e.Source == Game.InputControls.Accept) {
                    SelectChapter();
                } else if (e.Source == Game.InputControls.Cancel) {
                    Close();
                }
            }

            // Scrolling also reacts to RepeatPress, so holding Left or Right steps through the
            // chapters, while Accept and Cancel react only to the first press.
            if (e.Type == "Press" || e.Type == "RepeatPress") {
                if (e.Source == Game.InputControls.Left) {
                    Scroll(-1);
                } else if (e.Source == Game.InputControls.Right) {
                    Scroll(1);
                }
            }
        }

        public void SelectChapter () {
            if (OnChapterSelect != null) {
                Game.EventBus.Broadcast(this, "ChapterSelected", SelectedChapter);
                OnChapterSelect(Chapters[SelectedChapter]);
                OnClose = null;
            }

            Close();
        }

        public void Scroll (int delta) {
            int previous = SelectedChapter;
            // Clamping keeps the index inside the array. With 3 chapters and index 2, Scroll(1)
            // gives Clamp(3, 0, 2) = 2, so nothing changes and no animation or broadcast follows.
            SelectedChapter = Arithmetic.Clamp(SelectedChapter + delta, 0, Chapters.Length - 1);
            if (SelectedChapter != previous) {
                LastScrollDirection = Math.Sign(delta);
                LastScroll = (float)Time.Seconds;
                Game.EventBus.Broadcast(this, "SelectedChapterChanged", SelectedChapter);
            }
        }

        public override void Update (GameTime gameTime) {
            var now = (float)Time.Seconds;

            // With FadeOutTime at 0.33, removal happens on the first update more than 0.33 s after
            // Close, when Draw's opacity has reached 0.
            if (ClosedWhen.HasValue && (now > ClosedWhen.Value + FadeOutTime)) {
                Remove();
            }

            base.Update(gameTime);
        }

        public override void Draw (GameTime gameTime) {
            var now = (float)Time.Seconds;

            // dt counts seconds since opening while open, and seconds since closing after Close,
            // so one value drives whichever fade applies.
            var dt = now;
            if (ClosedWhen.HasValue)
                dt -= ClosedWhen.Value;
            else
                dt -= OpenedWhen;

            ImageRef bgImage = Game.HUDImages["dialogue_bg"];
            var bgSize = bgImage.Size.ToVec2();
            float bgScale = 1f;
            bgSize *= bgScale;
            var topLeft = (new Vector2(Game.ViewportWidth - bgSize.X, Game.ViewportHeight - bgSize.Y)) * Alignment;
            var bounds = new Bounds(topLeft, topLeft + bgSize);

            float opacity;
            if (ClosedWhen.HasValue) {
                // For example, dt = 0.165 after closing gives Lerp(1, 0, 0.5) = 0.5. The clamp
                // below bounds the result once dt runs past the fade time.
                opacity = MathHelper.Lerp(1f, 0f, (float)(dt / FadeOutTime));
            } else {
                opacity = MathHelper.Lerp(0f, 1f, (float)(dt / FadeInTime));
            }
            opacity = MathHelper.Clamp(opacity, 0f, 1f);

            Color textColor = new Color(1f, 1f, 1f, opacity);
            Color shadowColor = new Color(0f, 0f, 0f, opacity);

            var titleText = "Select A Chapter";
            var titleSize = Game.MeasureText(titleText);
            // Centres the title horizontally and places it at 15% of the vertical space left over
            // after its height.
            Game.DrawOutlinedText(
                new Vector2(
                    (Game.ViewportWidth - titleSize.X) * 0.5f,
                    (Game.ViewportHeight - titleSize.Y) * 0.15f
                ),
                titleText, textColor, shadowColor
            );

            for (int i = 0; i < Chapters.Length; i++) {
                var chapter = Chapters[i];

                // Chapters without a description are never drawn, but they keep their index, so
                // they can still be selected.
                if (chapter.Description == null)
                    continue;

                var chapterBounds = bounds;
                var chapterColor = textColor;

                if (LastScroll.HasValue) {
                    // t falls from 1 at the moment of a scroll to 0 after 0.2 s, because of the
                    // factor of 5. At t = 1 each panel is pushed one slot (1.05 widths) in the
                    // scroll direction. The newly selected panel therefore starts where it was
                    // drawn before and slides into place.
                    var t = 1f - MathHelper.Clamp((now - LastScroll.Value) * 5.0f, 0f, 1f);
                    float offset = (t * chapterBounds.Size.X * 1.05f) * LastScrollDirection;
                    chapterBounds = chapterBounds.Translate(new Vector2(offset, 0f));

                    if (i != SelectedChapter) {
                        // Neighbouring panels start fully opaque and dim to 33% as the slide
                        // finishes; the selected panel keeps full opacity. Both follow the
                        // selector's own fade.
                        chapterColor = new Color(textColor, opacity * (0.33f + (t * 0.67f)));
                    }
                }

                // Only the selected panel and its immediate neighbours are drawn; each neighbour
                // sits 1.05 panel widths away, leaving a 5% gap.
                if (i == SelectedChapter - 1) {
                    chapterBounds = chapterBounds.Translate(new Vector2(-chapterBounds.Size.X * 1.05f, 0));
                } else if (i == SelectedChapter + 1) {
                    chapterBounds = chapterBounds.Translate(new Vector2(chapterBounds.Size.X * 1.05f, 0));
                } else if (i != SelectedChapter) {
                    continue;
                }

                // Each chapter takes its own pair of layers: the background on 4001 + 2i and the
                // text on the next number. For example, chapter 1 uses 4003 and 4004, so pairs
                // never share a layer.
                using (var bb1 = Game.BeginBitmapBatch(false, 4001 + (i * 2), BlendModes.AlphaPremultiplied))
                using (var sb1 = Game.BeginStringBatch(4002 + (i * 2))) {
                    // The colour is premultiplied to match the AlphaPremultiplied blend mode of
                    // this batch.
                    var bitmap = new BitmapDrawCall(bgImage.Texture, chapterBounds.TopLeft, bgImage.TextureRegion, chapterColor.Premultiply());
                    bitmap.ScaleF = bgScale;
                    bitmap.SortKey = -1;
                    bb1.Add(bitmap);

                    // The description is laid out in the panel shrunk by the margin constants, and
                    // the scissor clips text outside that area.
                    var extBounds = chapterBounds.Expand(-MarginWidth * bgScale, -MarginHeight * bgScale);
                    sb1.SetScissorBounds(extBounds);

                    using (var ss = chapter.Description.Measure(Game, new TextDrawParams(chapterColor, 1f))) {
                        chapter.Description.Draw(
                            extBounds, chapterBounds, sb1, bb1, ss
                        );
                    }
                }
            }

            // The control legend is shown only while the selector is open and input controls are
            // available.
            if (Game.InputControls.Available && !ClosedWhen.HasValue) {
                Game.DrawInputOverlay("Legend_ChapterSelect");
            }

            base.Draw(gameTime);
        }

        public override string ToString () {
            return "ChapterSelect";
        }

        string IEventSource.CategoryName {
            get {
                return "ChapterSelect";
            }
        }
    }
}
