/*
 * Draws the HUD experience bar and animates its fill toward the player's unspent experience. Each
 * ExperienceGained event from the Aram records a start value and a time. Value then eases linearly
 * from that start value to the current UnspentExperience over one second of Aram.LocalTime. Draw
 * crops the foreground image's width to Value divided by MaxValue.
 */
using System;
using Labyrinth.Render;
using Microsoft.Xna.Framework;
using Squared.Util;

namespace Labyrinth {
    public class ExperienceDisplay {
        public readonly Game Game;
        public readonly Aram Aram;
        public float OldValue;
        /// <summary>
        /// Stays null until the first event, and while it is null Value returns the raw experience
        /// with no easing.
        /// </summary>
        public long? LastChangeTime = null;
        public float MaxValue = 300f;

        public ExperienceDisplay (Aram aram) {
            this.Aram = aram;
            this.Game = this.Aram.Game;

            Aram.EventBus.Subscribe(Aram, "ExperienceGained", OnExperienceGained);
        }

        public float Value {
            get {
                float result = Game.PlayerState.UnspentExperience;

                if (!LastChangeTime.HasValue)
                    return result;

                long ticks = Aram.LocalTime.Ticks - LastChangeTime.Value;
                float seconds = ticks / (float)TimeSpan.TicksPerSecond;

                // Clamping to one second ends the easing at the real value. For example, 0.25 s
                // after an event that started from 100 with a current value of 200, Value returns
                // 125.
                seconds = MathHelper.Clamp(seconds, 0f, 1f);

                result = Arithmetic.Lerp(OldValue, result, seconds);

                return result;
            }
        }

        protected void OnExperienceGained (Squared.Util.Event.EventInfo e) {
            long now = Aram.LocalTime.Ticks;
            // A gain less than a second after the previous one restarts the easing from the value
            // currently shown, so the bar continues from where it is and does not jump back.
            if (
                LastChangeTime.HasValue &&
                (LastChangeTime.Value > now - TimeSpan.TicksPerSecond * 1)
            ) {
                OldValue = Value;
                LastChangeTime = now;
                return;
            }

            LastChangeTime = now;
            // Otherwise easing starts from the event's argument, which is unboxed as an int.
            OldValue = (int)e.Arguments;
        }

        public void Draw (Vector2 position, float scale) {
            float value = Value;

            var background = Game.HUDImages["player_experience_bg"];
            var foreground = Game.HUDImages["player_experience_fg"];

            using (var bb = Game.BeginBitmapBatch(false, DrawLayers.HUD, BlendModes.AlphaPremultiplied)) {
                var dc = new BitmapDrawCall(background.Texture, position, background.TextureRegion);
                dc.ScaleF = scale;
                bb.Add(dc);


                dc = new BitmapDrawCall(foreground.Texture, position, foreground.TextureRegion);

                // The fraction is not clamped, so experience above MaxValue widens the crop beyond
                // the image region. For example, 150 against the default 300 fills half the width.
                var fraction = value / MaxValue;

                dc.ScaleF = scale;
                dc.SortKey = 1;
                // Only the right edge of the source region moves; the left edge stays fixed so the
                // bar fills from left to right.
                dc.TextureRegion.BottomRight.X = dc.TextureRegion.TopLeft.X + (dc.TextureRegion.Size.X * fraction);

                bb.Add(dc);
            }
        }
    }
}
