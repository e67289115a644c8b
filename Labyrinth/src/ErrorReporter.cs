/*
 * Shows caught exceptions after a crash in a standalone XNA window. PromptAutomatedCrashReport is
 * a separate Windows Forms step that asks whether to send a report, and it works on the array
 * passed to it rather than on Errors. The constructor fixes a 1280x720 back buffer with vsync, and
 * LoadContent creates the font and sprite batch that Draw needs. Each frame, Update moves the
 * shared ScrollPosition from the left thumbstick or the Up/Down keys, and Draw lists every
 * exception's text shifted by that position.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using Squared.Game;
using Squared.Task;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth {
    public class ErrorReporter : Microsoft.Xna.Framework.Game {
        public readonly Exception[] Errors;
        public SpriteFont    Font;
        public SpriteBatch    SpriteBatch;
        public GraphicsDeviceManager Graphics;

        /// <summary>
        /// Offset added to every exception row in Draw but not to the header; Update changes it
        /// freely, with no bounds, so the text can scroll past either edge.
        /// </summary>
        public Vector2 ScrollPosition;

        public ErrorReporter (Exception[] errors) {
            Errors = errors;

            Graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            Graphics.PreferredBackBufferWidth = 1280;
            Graphics.PreferredBackBufferHeight = 720;
            Graphics.SynchronizeWithVerticalRetrace = true;
        }

        /// <summary>
        /// Returns true when the dialog ends with OK. It returns false when the user declines the
        /// report or the dialog is cancelled or throws (a throw also shows an apology box with the
        /// exception message), so the caller shows the errors in its window.
        /// </summary>
        public bool PromptAutomatedCrashReport (Exception[] errors) {
            // Makes the mouse cursor visible so the user can click the message boxes.
            Cursor.Show();

            var result = MessageBox.Show("Inferus seems to have crashed. Can I submit an automated crash report?", "Crash Report", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            if (result == DialogResult.No)
                return false;

            try {
                using (var dlg = new ErrorReportDialog(errors)) {
                    result = dlg.ShowDialog();
                }
            } catch (Exception ex) {
                result = DialogResult.Cancel;
                MessageBox.Show("Gah, I'm so sorry - the automated crash report didn't work. What're the odds? If it's not too much hassle, you can still report this crash manually by taking a screenshot of the window that's going to open up. Thanks!\n" + ex.Message, "Crash Report", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            if (result == DialogResult.OK)
                return true;
            return false;
        }

        protected override void LoadContent () {
            base.LoadContent();

            Font = Content.Load<SpriteFont>("Gentium24");
            SpriteBatch = new SpriteBatch(this.GraphicsDevice);
        }

        protected override void Update (GameTime gameTime) {
            base.Update(gameTime);

            var gamePad = GamePad.GetState(PlayerIndex.One, GamePadDeadZone.Circular);
            // Stick Y is negated because screen Y grows downward. Pushing the stick fully up (Y =
            // 1) adds 4 to ScrollPosition.Y, the same as holding Up, so the text moves down.
            // Pushing right subtracts 4 from X.
            ScrollPosition -= gamePad.ThumbSticks.Left * new Vector2(4.0f, -4.0f);
            var keyboard = Keyboard.GetState();
            // When both keys are held, Down wins, because the else branch is then skipped.
            if (keyboard.IsKeyDown(Keys.Down))
                ScrollPosition.Y -= 4f;
            else if (keyboard.IsKeyDown(Keys.Up))
                ScrollPosition.Y += 4f;
        }

        protected override void Draw (GameTime gameTime) {
            base.Draw (gameTime);

            this.GraphicsDevice.Clear(Microsoft.Xna.Framework.Graphics.Color.Black);

            SpriteBatch.Begin(SpriteBlendMode.AlphaBlend);

            var pos = new Vector2(10, 10);
            SpriteBatch.DrawString(Font, "Oops! Looks like the game just crashed.", pos, Microsoft.Xna.Framework.Graphics.Color.White);
            pos.X += 10;
            pos.Y += Font.LineSpacing;
            // Scrolling is applied only after the header row, so the header stays put while the
            // traces move.
            pos += ScrollPosition;

            foreach (var ex in Errors) {
                // ToString gives the type, message and stack trace; splitting on '\n' turns them
                // into one source line per entry.
                var stack = ex.ToString().Split('\n');
                foreach (var line in stack) {
                    const int charsPerLine = 96;

                    // Lines are wrapped at a fixed 96 characters rather than by measured width. A
                    // 200-character line becomes rows of 96, 96 and 8, each one LineSpacing lower.
                    // An empty line draws nothing and takes no vertical space.
                    for (int i = 0; i < line.Length; i += charsPerLine) {
                        var charCount = Math.Min(line.Length - i, charsPerLine);

                        SpriteBatch.DrawString(Font, line.Substring(i, charCount), pos, Microsoft.Xna.Framework.Graphics.Color.White);
                        pos.Y += Font.LineSpacing;
                    }
                }
            }

            SpriteBatch.End();
        }
    }
}
