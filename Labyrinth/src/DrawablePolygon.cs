/*
 * Draws a polygon shape in a single color, either straight to a GraphicsDevice or into a
 * PrimitiveBatch. The device path keeps an array of colored vertices and rebuilds it whenever the
 * base polygon's dirty flag is cleared, so a change to Color or to the shape is picked up on the
 * next draw. Calls that take DrawParams may write a temporary color into that array and then write
 * the stored color back. The batch path builds fresh vertices on every call and leaves the array
 * alone.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Util;
using Polygon = Squared.Game.Polygon;

namespace Labyrinth {
    public sealed class DrawablePolygon : Squared.Game.Polygon {
        /// <summary>
        /// Holds one colored vertex per polygon vertex and is sized once in the constructor; only
        /// the GraphicsDevice draw methods use it.
        /// </summary>
        private VertexPositionColor[] _DrawBuffer;
        private Color _Color = new Color(0.25f, 0.25f, 0.25f, 1f);

        public DrawablePolygon (params Vector2[] points) : base(points) {
            _DrawBuffer = new VertexPositionColor[_Vertices.Length];
        }

        /// <summary>
        /// Builds a new polygon from the same vertex array with this color and position; its
        /// constructor allocates its own draw buffer.
        /// </summary>
        public DrawablePolygon ShallowCopy () {
            return new DrawablePolygon(
                _Vertices
                ) {
                Color = _Color,
                Position = this.Position
            };
        }

        public Color Color {
            get {
                return _Color;
            }
            set {
                _Color = value;
                // Marking the polygon dirty makes the next device draw rebuild the buffer with the
                // new color.
                _Dirty = true;
            }
        }

        protected override void ClearDirtyFlag () {
            base.ClearDirtyFlag();

            // The buffer is assigned only after base(points) returns, so if this runs during the
            // base constructor the buffer is still null and the rebuild is skipped.
            if (_DrawBuffer != null)
                RebuildDrawBuffer(_Color);
        }

        private void RebuildDrawBuffer (Color color) {
            // Calls the base version directly rather than the override, so the rebuild does not
            // loop back into itself.
            if (_Dirty)
                base.ClearDirtyFlag();

            for (int i = 0; i < _TranslatedVertices.Length; i++)
            {
                _DrawBuffer[i].Color = color;
                _DrawBuffer[i].Position.X = _TranslatedVertices[i].X;
                _DrawBuffer[i].Position.Y = _TranslatedVertices[i].Y;
                _DrawBuffer[i].Position.Z = 0f;
            }
        }

        bool ApplyDrawParams (DrawParams options) {
            // Only an opacity or color override changes the vertices; a true result tells the
            // caller to write _Color back after drawing.
            if ((options.Opacity != null) || (options.Color != null)) {
                RebuildDrawBuffer(options.GetColor(_Color));
                return true;
            } else
                return false;
        }

        public void DrawOutline (GraphicsDevice device, DrawParams options) {
            bool needRebuild = ApplyDrawParams(options);
            DrawOutline(device);
            if (needRebuild)
                RebuildDrawBuffer(_Color);
        }

        public void DrawOutline(GraphicsDevice device) {
            if (_Vertices.Length < 2)
                return;

            if (_Dirty)
                ClearDirtyFlag();

            // One extra index closes the loop. For 4 vertices the indices are 0,1,2,3,0, which
            // gives 4 line segments.
            int outlinePointCount = _DrawBuffer.Length + 1;
            using (var outlineIndices = BufferPool<int>.Allocate(outlinePointCount)) {
                for (int i = 0; i < outlinePointCount; i++)
                    outlineIndices.Data[i] = i % _DrawBuffer.Length;

                device.DrawUserIndexedPrimitives(
                    PrimitiveType.LineStrip, _DrawBuffer,
                    0, _DrawBuffer.Length, outlineIndices.Data,
                    0, outlinePointCount - 1
                );
            }
        }

        public void Draw (GraphicsDevice device, DrawParams options) {
            bool needRebuild = ApplyDrawParams(options);
            Draw(device);
            if (needRebuild)
                RebuildDrawBuffer(_Color);
        }

        public void Draw(GraphicsDevice device) {
            if (_Vertices.Length < 3)
                return;

            if (_Dirty)
                ClearDirtyFlag();

            // A fan from vertex 0 needs at least three vertices and gives count minus two
            // triangles; for example, 5 vertices give 3 triangles.
            device.DrawUserPrimitives(
                PrimitiveType.TriangleFan, _DrawBuffer,
                0, _DrawBuffer.Length - 2
            );
        }

        public void Draw(Labyrinth.Render.PrimitiveBatch<VertexPositionColor> batch, DrawParams options) {
            if (_Vertices.Length < 3)
                return;

            var color = options.GetColor(_Color);

            // Positions come from _Vertices plus Position rather than from the cached buffer, so
            // the dirty state is neither read nor cleared.
            using (var vb = batch.CreateBuffer(_Vertices.Length)) {
                var writer = vb.GetWriter(_Vertices.Length);

                for (int i = 0; i < _Vertices.Length; i++) {
                    writer.Write(new VertexPositionColor(
                        new Vector3(_Vertices[i] + this.Position, 0), color)
                    );
                }

                batch.Add(writer.GetDrawCall(PrimitiveType.TriangleFan));
            }
        }

        public void DrawOutline (Labyrinth.Render.PrimitiveBatch<VertexPositionColor> batch, DrawParams options) {
            if (_Vertices.Length < 2)
                return;

            var color = options.GetColor(_Color);
            
            using (var vb = batch.CreateBuffer(_Vertices.Length + 1))  {
                var writer = vb.GetWriter(_Vertices.Length + 1);

                for (int i = 0; i < _Vertices.Length; i++) {
                    writer.Write(new VertexPositionColor(
                        new Vector3(_Vertices[i] + this.Position, 0), color)
                    );
                }

                // Writing the first vertex again closes the outline.
                writer.Write(new VertexPositionColor(
                    new Vector3(_Vertices[0] + this.Position, 0), color)
                );

                batch.Add(writer.GetDrawCall(PrimitiveType.LineStrip));
            }
        }
    }
}
