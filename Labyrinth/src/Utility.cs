/*
 * Helpers used by drawing code: fixed colors, optional color and opacity settings that fall back
 * to defaults, bit tests and toggles on DrawFlags, and conversions for points and colors.
 * DrawParams is a value type, so MultiplyOpacity returns a changed copy and leaves the original as
 * it was.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LabyrinthModel;
using System.Collections.Generic;
using Squared.Util;

namespace Labyrinth {
    public static class Colors {
        public static readonly Color White = Color.White;
        public static readonly Color Black = Color.Black;
    }

    public struct DrawParams {
        public float? Opacity;
        public Color? Color;

        public DrawParams MultiplyOpacity (float opacity) {
            var result = new DrawParams();
            // Opacity multiplies with the stored value. A missing opacity counts as 1.
            result.Opacity = (Opacity.GetValueOrDefault(1.0f) * opacity);
            result.Color = Color;
            return result;
        }

        /// <summary>
        /// This overload always sets alpha, treating a missing opacity as 1. For example, a stored
        /// opacity of 0.5 with a multiplier of 0.5 gives an alpha of 0.25.
        /// </summary>
        public Color GetColor (Color defaultColor, float opacityMultiplier) {
            return new Color (
                Color.GetValueOrDefault(defaultColor), 
                Opacity.GetValueOrDefault(1.0f) * opacityMultiplier
            );
        }

        /// <summary>
        /// Without an opacity the color's own alpha is kept instead of being overridden.
        /// </summary>
        public Color GetColor (Color defaultColor) {
            if (Opacity.HasValue)
                return new Color(Color.GetValueOrDefault(defaultColor), Opacity.Value);
            else
                return Color.GetValueOrDefault(defaultColor);
        }
    }

    public static class EnumExtensions {
        /// <summary>
        /// A flag with several bits passes only when every one of its bits is set, and an empty
        /// flag always passes.
        /// </summary>
        public static bool Check (this DrawFlags drawFlags, DrawFlags flag) {
            return (drawFlags & flag) == flag;
        }

        public static DrawFlags Toggle (this DrawFlags drawFlags, DrawFlags flag) {
            // This is an XOR on the flag bits, restricted to the bits inside DrawFlags.All.
            return ((drawFlags ^ DrawFlags.All) & flag) | (drawFlags & (flag ^ DrawFlags.All));
        }
    }

    public static class PointExtensions {
        /// <summary>
        /// The math runs in double before the cast to float. For example, (0,0) to (3,4) gives 5.
        /// </summary>
        public static float Distance (this Microsoft.Xna.Framework.Point lhs, Microsoft.Xna.Framework.Point rhs) {
            return (float)Math.Sqrt(Math.Pow(rhs.X - lhs.X, 2) + Math.Pow(rhs.Y - lhs.Y, 2));
        }

        public static Vector2 ToVec2 (this Microsoft.Xna.Framework.Point pt) {
            return new Vector2(pt.X, pt.Y);
        }
    }

    public static class ColorExtensions {
        /// <summary>
        /// Rounds down. For example, R=255 with A=128 gives 128.
        /// </summary>
        public static Color Premultiply (this Color color) {
            // Integer division truncates each channel, and an alpha of 255 leaves the channels
            // unchanged.
            return new Color((byte)((color.R * color.A) / 255), (byte)((color.G * color.A) / 255), (byte)((color.B * color.A) / 255), color.A);
        }

        public static Color SetAlpha (this Color color, byte newValue) {
            return new Color(color.R, color.G, color.B, newValue);
        }
    }
}
