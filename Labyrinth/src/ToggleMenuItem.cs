/*
 * Provides a boolean menu item read through GetValue and flipped through Toggle. A check mark sits
 * to the left of the text, which is shifted 32 pixels right. Pressing Accept calls Toggle and
 * broadcasts "MenuItemToggled". Accept never reaches the base class, so Handler does not run for
 * it, and other input goes to TextMenuItem.
 */
namespace Labyrinth {
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Squared.Game;
    using Squared.Util;
    using System;
    using Squared.Util.Event;

    public class ToggleMenuItem : TextMenuItem {
        public Func<bool>           GetValue;
        public Action               Toggle;

        public override Vector2 Measure (Game game) {
            var result = base.Measure(game);
            // Adds 40 pixels of width for the check mark and the text offset.
            result.X += 40;

            return result;
        }

        public override void Draw (Game game, Vector2 itemPosition, Vector2 menuSize, Vector2 itemSize, bool selected) {
            base.Draw(game, itemPosition + new Vector2(32, 0), menuSize, itemSize, selected);

            var value = GetValue();

            var tex = game.Check;
            var scale = 0.2f;

            // There are four levels: on and selected 255, on 127, off and selected 31, and off 0,
            // which hides the mark.
            var brightness = value
                ? (selected ? (byte)255 : (byte)127)
                : (selected ? (byte)31 : (byte)0);

            using (var bb = game.BeginBitmapBatch(false, DrawLayers.Menus, BlendModes.AlphaPremultiplied)) {
                // With premultiplied blending, equal colour and alpha fade the mark evenly; it is
                // centred 16 pixels right and 12 pixels down.
                bb.Add(new Labyrinth.Render.BitmapDrawCall(
                    tex,
                    itemPosition + new Vector2(16, 12),
                    new Bounds(Vector2.Zero, Vector2.One),
                    new Color(brightness, brightness, brightness, brightness),
                    new Vector2(scale),
                    new Vector2(0.5f, 0.5f)
                ));
            }
        }

        public override void HandleInput (Game game, EventInfo e) {
            if (e.Source == game.InputControls.Accept) {
                if (e.Type == "Press") {
                    // The new state is read through GetValue on the next Draw.
                    Toggle();
                    game.EventBus.Broadcast(this, "MenuItemToggled");
                }
            } else {
                base.HandleInput(game, e);
            }
        }

        public override string GetLegendName () {
            return "Legend_Menu_Toggle";
        }
    }
}
