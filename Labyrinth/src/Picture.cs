/*
 * A full-screen image component that fades in. Show adds it to the game's components and records
 * the time. Draw scales all four colour channels by the seconds elapsed divided by FadeInTime.
 * Hide removes the component and disposes it. The image is drawn at the viewport centre.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Squared.Game;
using Squared.Util;
using Labyrinth.Render;

namespace Labyrinth {
    public class Picture : DrawableGameComponent {
        /// <summary>
        /// Being a static Constant&lt;float&gt;, this is registered as "Picture.FadeInTime" by
        /// ConstantManager.Initialize and can be overridden or saved at run time.
        /// </summary>
        public static Constant<float> FadeInTime = 1.0f;

        public Texture2D Image;
        public Vector2   Center;
        public long      ShownWhen;

        public Picture (Game game, Texture2D image) : base(game) {
            Image = image;
            Center = new Vector2(
                game.ViewportWidth / 2f,
                game.ViewportHeight / 2f
            );
            DrawOrder = 900;
        }

        public new Game Game {
            get {
                return (Game)base.Game;
            }
        }

        public override void Initialize() {
        }

        public void Show () {
            Enabled = true;
            Game.Components.Add(this);
            // Draw measures the fade from this stamp, so calling Show again restarts the fade.
            ShownWhen = Squared.Util.Time.Ticks;
        }

        public void Hide () {
            Enabled = false;
            Game.Components.Remove(this);
            Dispose();
        }

        public override void Draw(GameTime gameTime) {
            using (var bb = Game.BeginBitmapBatch(false, 1000, BlendModes.AlphaPremultiplied)) {
                var now = Squared.Util.Time.Ticks;
                var elapsedTicks = now - ShownWhen;
                // Example: 0.25 s after Show with FadeInTime 1.0 gives alpha 0.25. Past the fade
                // time the value keeps rising above 1, and XNA's float Color constructor clamps
                // it.
                var alpha = (float)(TimeSpan.FromTicks(elapsedTicks).TotalSeconds / (float)FadeInTime);
                // Scaling colour and alpha alike suits the premultiplied-alpha blend mode of this
                // batch.
                var tint = new Color(alpha, alpha, alpha, alpha);

                bb.Add(new BitmapDrawCall(
                    Image,
                    Center,
                    new Bounds(
                        Vector2.Zero,
                        Vector2.One
                    ),
                    tint,
                    Vector2.One,
                    new Vector2(0.5f, 0.5f)
                ));
            }
        }
    }
}
