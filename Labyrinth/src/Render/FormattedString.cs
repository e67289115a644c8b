/*
 * Value types that carry text drawing data: a string draw call, a measured string with per-line
 * sizes, the image and measurement callbacks drawing needs, and the color and scales to draw with.
 * The shorter constructors fill in defaults by chaining to the full one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LabyrinthModel;
using Squared.Task;
using Microsoft.Xna.Framework.Storage;
using Squared.Util;

namespace Labyrinth.Render {
    public struct StringDrawCall {
        public string Text;
        public Vector2 Position;
        public Color Color;
        public float Scale;

        /// <summary>
        /// Defaults to white at scale 1.
        /// </summary>
        public StringDrawCall (string text, Vector2 position) 
            : this (text, position, Color.White) {
        }

        public StringDrawCall (string text, Vector2 position, Color color) 
            : this (text, position, color, 1.0f) {
        }

        public StringDrawCall (string text, Vector2 position, Color color, float scale) {
            Text = text;
            Position = position;
            Color = color;
            Scale = scale;
        }
    }

    /// <summary>
    /// LineSizes comes from a shared pool, so each measurement obtained from New should be disposed
    /// exactly once; copies of this struct share the same list.
    /// </summary>
    public struct MeasuredString : IDisposable {
        private static ListPool<Vector2> _ListPool = new ListPool<Vector2>(128, 16, 64);

        public List<Vector2> LineSizes;
        public Vector2 TotalSize;
        public TextDrawParams DrawParams;
        public TextDrawContext DrawContext;

        /// <summary>
        /// Use this instead of the parameterless constructor, which leaves LineSizes null.
        /// </summary>
        public static MeasuredString New () {
            MeasuredString result = new MeasuredString();
            result.LineSizes = _ListPool.Allocate();
            result.TotalSize = Vector2.Zero;
            return result;
        }

        public float Width {
            get {
                return TotalSize.X;
            }
        }

        public float Height {
            get {
                return TotalSize.Y;
            }
        }

        public void Dispose () {
            _ListPool.Release(ref LineSizes);
        }
    }

    public struct TextDrawContext {
        /// <summary>
        /// Supplies images by key and text sizes as callbacks.
        /// </summary>
        public Func<ImageKey, ImageRef> GetImage;
        public Func<string, Vector2> MeasureText;

        public TextDrawContext (Func<ImageKey, ImageRef> getImage, Func<string, Vector2> measureText) {
            GetImage = getImage;
            MeasureText = measureText;
        }
    }

    public struct TextDrawParams {
        public float? TextScale;
        public float? ImageScale;
        public Color MultiplyColor;

        public TextDrawParams (Color color)
            : this(color, 1.0f) {
        }

        /// <summary>
        /// Uses one scale for both text and images.
        /// </summary>
        public TextDrawParams (Color color, float scale)
            : this(color, scale, scale) {
        }

        public TextDrawParams (Color color, float textScale, float imageScale) {
            MultiplyColor = color;
            TextScale = textScale;
            ImageScale = imageScale;
        }
    }
}
