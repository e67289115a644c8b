/*
 * Provides the base menu item, which draws its text outlined, white when selected and grey
 * otherwise, and measures it by the text's size. A null Text draws nothing and measures as zero.
 * Pressing Accept broadcasts "MenuItemSelected" and then runs Handler. Subclasses override
 * Measure, Draw and HandleInput and call back into these for the text and any input they do not
 * handle.
 */
namespace Labyrinth {
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Squared.Game;
    using Squared.Util;
    using Squared.Util.Event;

    public class TextMenuItem : IMenuItem, IEventSource {
        public string Text;
        public Action<TextMenuItem> Handler;

        public virtual void Initialize () {

        }

        public virtual void Draw (Game game, Vector2 itemPosition, Vector2 menuSize, Vector2 itemSize, bool selected) {
            if (Text == null)
                return;

            game.DrawOutlinedText(
                itemPosition, Text,
                selected 
                    ? Colors.White
                    : new Color(127, 127, 127, 255),
                Colors.Black
            );
        }

        public virtual Vector2 Measure (Game game) {
            if (Text == null)
                return Vector2.Zero;

            var predictedSize = game.MeasureText(Text);
            return predictedSize;
        }

        public virtual void HandleInput (Game game, EventInfo e) {
            if (e.Source == game.InputControls.Accept) {
                // Only a "Press" triggers the action; without a Handler, Accept is ignored
                // entirely.
                if ((e.Type == "Press") && (Handler != null)) {
                    game.EventBus.Broadcast(this, "MenuItemSelected");
                    Handler(this);
                }
            }
        }

        public override string ToString () {
            return string.Format("MenuItem {0}", Text);
        }

        public virtual string GetLegendName () {
            // The legend hint tells whether Accept does anything for this item.
            if (Handler == null)
                return "Legend_Menu_NoAction";

            return "Legend_Menu";
        }

        /// <summary>
        /// Events from menu items are grouped under the "Menu" category.
        /// </summary>
        string IEventSource.CategoryName {
            get {
                return "Menu";
            }
        }
    }
}
