using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Labyrinth.Render;
using Squared.Task;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth {
    /// <summary>
    /// A list of items stacked in a box placed at Game.MenuAlignment. While it is shown it takes all
    /// input except the fullscreen toggle: Up and Down (press or repeat) move the selection, Cancel
    /// raises Cancelled and closes the menu, and every other event goes to the selected item. The
    /// menu closes itself once the future it was given completes or is disposed.
    /// </summary>
    public class Menu : DrawableGameComponent, IEventSource {
        public static Constant<float> BackgroundOpacity = 0.75f;
        public static Constant<float> BorderSize = 16;

        public readonly string Description;
        public readonly List<IMenuItem> Items = new List<IMenuItem>();
        public int SelectedIndex;

        public event Action Cancelled;

        private readonly List<Vector2> _ItemSizes = new List<Vector2>();
        private bool _Subscribed, _Closed;

        public Menu (Game game, string description, IFuture future)
            : base(game)
        {
            Description = description;
            DrawOrder = 999;

            future.RegisterOnComplete((f) => Close());
            future.RegisterOnDispose((f) => Close());
        }

        public new Game Game {
            get {
                return (Game)base.Game;
            }
        }

        public override void Initialize () {
            foreach (var item in Items)
                item.Initialize();

            if (!_Closed) {
                Game.InputControls.EventBus.Subscribe(null, null, EventListener);
                _Subscribed = true;
            }

            base.Initialize();
        }

        /// <summary>
        /// Stops taking input and removes the menu from the game's components; calling it again
        /// does nothing.
        /// </summary>
        public void Close () {
            if (_Closed)
                return;
            _Closed = true;

            if (_Subscribed)
                Game.InputControls.EventBus.Unsubscribe(null, null, EventListener);

            Enabled = false;
            Game.Components.Remove(this);
        }

        public void Cancel () {
            Game.EventBus.Broadcast(this, "MenuCancelled");
            Close();

            if (Cancelled != null)
                Cancelled();
        }

        public void Select (int index) {
            if (Items.Count == 0)
                return;

            SelectedIndex = Arithmetic.Wrap(index, 0, Items.Count - 1);
            Game.EventBus.Broadcast(this, "MenuSelectionChanged", SelectedIndex);
        }

        protected void EventListener (EventInfo e) {
            var controls = Game.InputControls;
            if (e.Source == controls.ToggleFullscreen)
                return;

            e.Consume();

            var pressed = (e.Type == "Press") || (e.Type == "RepeatPress");

            if ((e.Source == controls.Up) || (e.Source == controls.Down)) {
                if (pressed)
                    Select(SelectedIndex + ((e.Source == controls.Up) ? -1 : 1));
            } else if (e.Source == controls.Cancel) {
                if (e.Type == "Press")
                    Cancel();
            } else if (SelectedIndex < Items.Count) {
                Items[SelectedIndex].HandleInput(Game, e);
            }
        }

        public override void Draw (GameTime gameTime) {
            var menuSize = Vector2.Zero;

            _ItemSizes.Clear();
            foreach (var item in Items) {
                var size = item.Measure(Game);
                _ItemSizes.Add(size);
                menuSize.X = Math.Max(menuSize.X, size.X);
                menuSize.Y += size.Y;
            }

            var position = (new Vector2(Game.ViewportWidth, Game.ViewportHeight) - menuSize) * Game.MenuAlignment;
            position = new Vector2((float)Math.Round(position.X), (float)Math.Round(position.Y));

            // The box sits under the items, which draw on layers 4000 and up.
            using (var pb = Game.BeginPrimitiveBatch(false, 3999, BlendModes.Alpha))
                Primitives.FilledBorderedBox(
                    pb, position, position + menuSize,
                    new Color(0f, 0f, 0f, (float)BackgroundOpacity), new Color(0, 0, 0, 0),
                    (float)BorderSize
                );

            for (int i = 0; i < Items.Count; i++) {
                Items[i].Draw(Game, position, menuSize, _ItemSizes[i], i == SelectedIndex);
                position.Y += _ItemSizes[i].Y;
            }

            if (Game.InputControls.Available && (SelectedIndex < Items.Count))
                Game.DrawInputOverlay(Items[SelectedIndex].GetLegendName());

            base.Draw(gameTime);
        }

        public override string ToString () {
            return string.Format("Menu {0}", Description);
        }

        string IEventSource.CategoryName {
            get {
                return "Menu";
            }
        }
    }
}
