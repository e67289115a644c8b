/*
 * Provides a menu item for choosing one entry from a list supplied by callbacks. The item shows
 * the selected entry's text, with a line and a dot marking its place in the list. Left and right
 * scroll the index, with wrapping or clamping. Each scroll writes the index back through
 * SetSelectedIndex, broadcasts "MenuSliderMoved" and refreshes the text.
 */
namespace Labyrinth {
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Squared.Game;
    using Squared.Util;
    using System;
    using Squared.Util.Event;

    public class ScrollListMenuItem<T> : TextMenuItem {
        public Func<T[]> GetItems;
        public Func<int> GetSelectedIndex;
        public Action<int> SetSelectedIndex;

        public bool Wrap = true;

        private T[] _LastItems;

        public override void Initialize () {
            Refresh();
        }

        public void Refresh () {
            var items = GetItems();
            var currentIndex = GetSelectedIndex();

            // The selected index must lie within the list; an empty list or an out-of-range index
            // throws here.
            var selectedItem = items[currentIndex];

            Text = selectedItem.ToString();
        }

        public override Vector2 Measure (Game game) {
            var items = GetItems();

            if (items != _LastItems)
                Refresh();

            // Adds 8 pixels of height for the track line and dot, and keeps the width at least
            // 300.
            var sizeWithText = base.Measure(game) + new Vector2(0, 8.0f);
            if (sizeWithText.X < 300)
                sizeWithText.X = 300;

            return sizeWithText;
        }

        public override void Draw (Game game, Vector2 itemPosition, Vector2 menuSize, Vector2 itemSize, bool selected) {
            var items = GetItems();
            var currentIndex = GetSelectedIndex();

            if (items != _LastItems)
                Refresh();

            base.Draw(game, itemPosition, menuSize, itemSize, selected);

            // Dot sits at index/(Length-1) of the menu width, e.g. index 2 of 5 items lands
            // halfway; a single item sits at the start.
            var dotPosition = itemPosition + new Vector2(menuSize.X * ((items.Length > 1) ? currentIndex / (float)(items.Length - 1) : 0f), itemSize.Y - 6);
            // The dot is white when the item is selected and grey otherwise.
            using (var bb = game.BeginBitmapBatch(false, DrawLayers.Menus, BlendModes.AlphaPremultiplied))
                bb.Add(new Labyrinth.Render.BitmapDrawCall(game.Dot, dotPosition, new Squared.Game.Bounds(Vector2.Zero, Vector2.One),
                    selected ? Colors.White : new Color(127, 127, 127, 255), new Vector2(0.6f, 0.6f), new Vector2(0.5f, 0.5f)));

            using (var pb = game.BeginPrimitiveBatch(false, DrawLayers.Menus, BlendModes.Alpha)) {
                Labyrinth.Render.Primitives.Line(pb,
                    new Vector2(itemPosition.X, itemPosition.Y + itemSize.Y - 6),
                    new Vector2(itemPosition.X + menuSize.X, itemPosition.Y + itemSize.Y - 6),
                    new Color(255, 255, 255, selected ? 127 : 63)
                );
            }
        }

        public void Scroll (Game game, int delta) {
            var items = GetItems();
            var currentIndex = GetSelectedIndex();

            // Without Wrap the index is clamped to 0..Length-1, so +1 from index 4 of 5 stays at
            // 4; with Wrap, Arithmetic.Wrap carries it past the end instead.
            if (Wrap)
                currentIndex = Arithmetic.Wrap(currentIndex + delta, 0, items.Length - 1);
            else
                currentIndex = Arithmetic.Clamp(currentIndex + delta, 0, items.Length - 1);

            SetSelectedIndex(currentIndex);
            // Listeners are notified after the setter runs, so they see the stored index.
            game.EventBus.Broadcast(this, "MenuSliderMoved", currentIndex);

            // Refresh reads the index back through GetSelectedIndex, so the text follows whatever
            // the setter stored.
            Refresh();
        }

        public override void HandleInput (Game game, EventInfo e) {
            if (e.Source == game.InputControls.Left) {
                // Any event type other than "Release" scrolls one step.
                if (e.Type != "Release")
                    Scroll(game, -1);

            } else if (e.Source == game.InputControls.Right) {
                if (e.Type != "Release")
                    Scroll(game, 1);

            } else {
                base.HandleInput(game, e);
            }
        }

        public override string GetLegendName () {
            return "Legend_Menu_ScrollList";
        }
    }
}
