/*
 * Queues StringDrawCalls and, in Issue, draws them all with the batch's Font, each at its own
 * position, colour and scale, under TransformMatrix. Measure uses that Font and the call's Scale,
 * so its sizes match what Issue draws, in untransformed units. A box set through SetScissorBounds
 * is mapped to device pixels only while Issue runs, and the device's earlier scissor rectangle is
 * put back afterwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;

namespace Labyrinth.Render {
    /// <summary>
    /// Draws text through a SpriteBatch in the order it was added. The material is begun inside
    /// the SpriteBatch's immediate mode, so its render state and effect apply to the text.
    /// </summary>
    public class StringBatch : Batch {
        public readonly SpriteBatch SpriteBatch;
        public readonly SpriteFont  Font;
        public readonly Matrix      TransformMatrix;

        private readonly List<StringDrawCall> _Calls = new List<StringDrawCall>();
        private Bounds? _ScissorBounds;

        public StringBatch (
            Frame frame, int drawOrder, Material material, 
            SpriteBatch sourceBatch, SpriteFont defaultFont, Matrix? transformMatrix
        ) : base(frame, drawOrder, material) {
            SpriteBatch = sourceBatch;
            Font = defaultFont;
            // A null matrix becomes the identity, so SpriteBatch.Begin and Transform always have
            // one to use.
            TransformMatrix = transformMatrix ?? Matrix.Identity;
        }

        public static StringBatch New (
            Frame frame, int drawOrder, Material material, 
            SpriteBatch sourceBatch, SpriteFont defaultFont, Matrix? transformMatrix = null
        ) {
            return new StringBatch(frame, drawOrder, material, sourceBatch, defaultFont, transformMatrix);
        }

        public void Add (StringDrawCall call) {
            _Calls.Add(call);
        }

        public void Add (ref StringDrawCall call) {
            _Calls.Add(call);
        }

        public Vector2 Measure (ref StringDrawCall call) {
            // If the font measures the text at (20, 12), a Scale of 2 gives (40, 24);
            // TransformMatrix is not applied here.
            return Font.MeasureString(call.Text) * call.Scale;
        }

        /// <summary>
        /// Clips the batch's text to bounds, given in the same space as the text positions.
        /// </summary>
        public void SetScissorBounds (Bounds bounds) {
            _ScissorBounds = bounds;
        }

        private Vector2 Transform (Vector2 v) {
            var m = TransformMatrix;
            // Applies the matrix's 2D scale, rotation and translation terms the way XNA's
            // row-vector Vector2.Transform does, ignoring z and any projection: with scale 2 and
            // translation (10, 5), (3, 4) maps to (16, 13).
            return new Vector2((v.X * m.M11) + (v.Y * m.M21) + m.M41, (v.X * m.M12) + (v.Y * m.M22) + m.M42);
        }

        public override void Issue (DeviceManager manager) {
            // An empty batch returns before Begin, leaving the device, the material and the
            // scissor rectangle untouched.
            if (_Calls.Count == 0)
                return;

            var device = manager.Device;
            var oldScissor = device.ScissorRectangle;

            SpriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Immediate, SaveStateMode.None, TransformMatrix);
            Material.Begin(manager);

            if (_ScissorBounds.HasValue) {
                var topLeft = Transform(_ScissorBounds.Value.TopLeft);
                var bottomRight = Transform(_ScissorBounds.Value.BottomRight);
                // The origin is floored and the size rounded up: bounds (10.5, 20.5) to (50.5,
                // 40.5) become X 10, Y 20, width 40, height 20.
                device.ScissorRectangle = new Rectangle(
                    (int)Math.Floor(topLeft.X), (int)Math.Floor(topLeft.Y),
                    (int)Math.Ceiling(bottomRight.X - topLeft.X), (int)Math.Ceiling(bottomRight.Y - topLeft.Y)
                );
            }

            foreach (var call in _Calls)
                SpriteBatch.DrawString(
                    Font, call.Text, call.Position, call.Color, 
                    0f, Vector2.Zero, call.Scale, SpriteEffects.None, 0f
                );

            SpriteBatch.End();
            Material.End(manager);
            // Restored after SpriteBatch.End and Material.End so later batches are not clipped to
            // this batch's box.
            device.ScissorRectangle = oldScissor;
        }
    }
}
