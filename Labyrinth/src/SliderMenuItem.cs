/*
 * Provides a menu item that edits a 0..1 value through GetValue and SetValue. It reserves twice
 * the text height and draws a bar in the lower half of the row. The bar's fill width follows the
 * value, with a gradient and a fixed centre marker. Left and right step the value by AdjustSpeed,
 * clamp it and broadcast "MenuSliderMoved".
 */
namespace Labyrinth {
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Squared.Game;
    using Squared.Util;
    using System;
    using Squared.Util.Event;
    using Labyrinth.Render;

    public class SliderMenuItem : TextMenuItem {
        /// <summary>
        /// Step per input; at 0.05, twenty presses go from 0 to 1.
        /// </summary>
        public float AdjustSpeed = 0.05f;

        public Func<float>              GetValue;
        public Action<float>            SetValue;

        public override Vector2 Measure (Game game) {
            var result = base.Measure(game);
            // The extra text height is the room the bar uses below the label.
            result.Y *= 2;

            return result;
        }

        public override void Draw (Game game, Vector2 itemPosition, Vector2 menuSize, Vector2 itemSize, bool selected) {
            base.Draw(game, itemPosition, menuSize, itemSize, selected);

            using (var pb = game.BeginPrimitiveBatch(false, 4001, BlendModes.Alpha)) {
                var currentValue = GetValue();

                // The bar spans the full menu width and the lower half of the row, rounded to
                // whole pixels.
                var barBounds = new Bounds(
                    itemPosition + new Vector2(0, itemSize.Y * 0.5f),
                    itemPosition + new Vector2(menuSize.X, itemSize.Y)
                ).Round();

                Primitives.FilledQuad(pb, barBounds, Colors.Black);

                // The horizontal centre of the bar, where the middle marker line is drawn.
                var middleX = barBounds.TopLeft.X + ((barBounds.BottomRight.X - barBounds.TopLeft.X - 1) * 0.5f);
                // The negative Expand insets the coloured fill inside the black backing drawn
                // above.
                barBounds = barBounds.Expand(-2, -2);
                // Fill width scales with the value; for example, an inset width of 201 at value
                // 0.5 fills 100 pixels.
                barBounds.BottomRight.X = barBounds.TopLeft.X + ((barBounds.BottomRight.X - barBounds.TopLeft.X - 1) * currentValue);
                barBounds.BottomRight.Y -= 1;

                var leftColor = new Color(0.25f, 0.25f, 0.25f, selected ? 1.0f : 0.5f);
                // Brightness runs from 0.25 at value 0 to 1.0 at value 1, so the fill's right end
                // brightens as the value rises.
                var brightness = (currentValue * 0.75f) + 0.25f;
                var rightColor = new Color(brightness, brightness, brightness, selected ? 1.0f : 0.5f);
                Primitives.GradientFilledQuad(pb, barBounds.TopLeft, barBounds.BottomRight, leftColor, rightColor, leftColor, rightColor);

                // The centre marker spans the fill's height at every value.
                Primitives.Line(pb,
                    new Vector2(middleX, barBounds.TopLeft.Y),
                    new Vector2(middleX, barBounds.BottomRight.Y),
                    new Color(255, 255, 255, selected ? 127 : 63)
                );
            }
        }

        public override void HandleInput (Game game, EventInfo e) {
            if (e.Source == game.InputControls.Left) {
                if (e.Type != "Release") {
                    // Clamping keeps the value in 0..1; for example 0.03 minus 0.05 becomes 0.
                    var newValue = MathHelper.Clamp(
                        GetValue() - AdjustSpeed,
                        0.0f, 1.0f
                    );

                    SetValue(newValue);
                    // The broadcast carries the clamped value that was stored.
                    game.EventBus.Broadcast(this, "MenuSliderMoved", newValue);
                }
            } else if (e.Source == game.InputControls.Right) {
                if (e.Type != "Release") {
                    var newValue = MathHelper.Clamp(
                        GetValue() + AdjustSpeed,
                        0.0f, 1.0f
                    );

                    SetValue(newValue);
                    game.EventBus.Broadcast(this, "MenuSliderMoved", newValue);
                }
            } else {
                base.HandleInput(game, e);
            }
        }

        public override string GetLegendName () {
            return "Legend_Menu_Slider";
        }
    }
}
