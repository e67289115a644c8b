/*
 * Draws a ring of eight dots near the bottom-right corner whose sizes rotate once every Speed
 * seconds. An alpha curve keyed on Time.Seconds fades the whole ring. Show and Hide nest through a
 * depth counter, so overlapping tasks keep it up until the last Hide. LoadContentTask must finish
 * before Draw renders anything.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Task;
using Squared.Util;
using Labyrinth.Render;
using Squared.Util.Bind;

namespace Labyrinth {
    /// <summary>
    /// A spinner graphic that will be displayed over the game when certain
    /// tasks are running (e.g. loading, saving, syncing)
    /// </summary>
    public class ProgressSpinner : IDisposable {
        public const float Width = 26, Height = 26;
        public const float Speed = 1;
        protected GameTime _StartTime = null;
        protected Microsoft.Xna.Framework.Graphics.Texture2D _ProgressDot = null;

        protected int _Depth = 0;

        public Game Game;

        public bool Visible;
        protected Curve<float> _AlphaRamp = new Curve<float>();

        public ProgressSpinner (Game game) {
            // Seeds the curve at zero, so the spinner starts transparent.
            _AlphaRamp.SetValueAtPosition((float)Time.Seconds, 0.0f);
            Visible = false;

            Game = game;
        }

        public void Draw () {
            // Nothing is drawn until the dot texture has loaded.
            if (_ProgressDot == null || Game.Materials == null)
                return;

            var currentTime = Time.Seconds;
            var position = new Vector2(Game.ViewportWidth - 138, Game.ViewportHeight - 138);
            // t is the fraction elapsed of the current cycle. With Speed 1 at 12.25 s, t is 0.25.
            var t = (float)(currentTime - Math.Floor(currentTime / Speed) * Speed) / Speed;
            var alpha = _AlphaRamp[(float)currentTime];

            if (alpha <= 0) {
                Visible = false;
                return;
            }
            var color = new Color(alpha, alpha, alpha, alpha);

            float radians = 0f;
            const double step = Math.PI / 4;

            using (var batch = Game.BeginBitmapBatch(false, 999999, BlendModes.AlphaPremultiplied)) {
                for (int i = 0; i < 8; i++) {
                    var dot = new Vector2((float)Math.Cos(radians) * Width, (float)Math.Sin(radians) * Height);
                    // The dot index is offset by the rotating phase and wrapped into 0..1. At t
                    // 0.25, dot 0 gives (0-2)/8 = -0.25, which wraps to 0.75.
                    var brightness = ((float)i - (t * 8)) / 8.0f;

                    if (brightness < 0)
                        brightness += 1.0f;
                    if (brightness > 1)
                        brightness -= 1.0f;
                    // Maps to 0.1..1 so no dot shrinks away entirely. For example, 0.75 becomes
                    // 0.775, which is used as the dot's scale.
                    brightness = 0.1f + brightness * 0.9f;

                    batch.Add(new BitmapDrawCall(
                        _ProgressDot,
                        position + dot,
                        new Bounds(Vector2.Zero, Vector2.One),
                        color,
                        new Vector2(brightness, brightness),
                        new Vector2(0.5f, 0.5f)
                        ));

                    radians += (float)step;
                }
            }
        }

        public IEnumerator<object> LoadContentTask () {
            var fProgressDot = Game.ContentLoader.LoadContent<Microsoft.Xna.Framework.Graphics.Texture2D>("progress_dot");
            yield return fProgressDot;
            _ProgressDot = fProgressDot.Result;
        }

        public void Show () {
            _Depth += 1;
            Visible = true;
            var now = (float)Time.Seconds;
            _AlphaRamp.Clamp(now, now);
            _AlphaRamp[now] = 1.0f;
        }

        public void Hide () {
            // Extra Hide calls may drive depth negative here, but it is reset to zero below before
            // fading.
            _Depth -= 1;
            if (_Depth > 0)
                return;

            _Depth = 0;
            var now = (float)Time.Seconds;
            // Fades out over 0.33 s from the current alpha rather than vanishing. Draw clears
            // Visible once alpha reaches zero.
            _AlphaRamp[now] = _AlphaRamp[now];
            _AlphaRamp[now + 0.33f] = 0.0f;
        }

        public void Dispose () {
        }
    }
}
