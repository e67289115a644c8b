/*
 * Extension methods on a PrimitiveBatch of VertexPositionColor that turn quads, outlines, lines,
 * rings and bordered boxes into vertex arrays, building every vertex through Vertex and adding
 * each array as a PrimitiveDrawCall. Filled shapes use triangle strips, the quad outline a line
 * strip and a single line a line list. The single-colour and Bounds overloads only forward to
 * GradientFilledQuad or the Vector2 OutlinedQuad, and FilledBorderedBox adds two draw calls, a
 * filled quad and then a BorderedBox.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;

namespace Labyrinth.Render {
    /// <summary>
    /// Shapes added to a primitive batch as coloured vertices at z = 0.
    /// </summary>
    public static class Primitives {
        /// <summary>
        /// Segments around a full ring.
        /// </summary>
        public const int RingSegments = 32;

        private static VertexPositionColor Vertex (Vector2 position, Color color) {
            return new VertexPositionColor(new Vector3(position, 0), color);
        }

        public static void FilledQuad (this PrimitiveBatch<VertexPositionColor> batch, Bounds bounds, Color color) {
            GradientFilledQuad(batch, bounds.TopLeft, bounds.BottomRight, color, color, color, color);
        }

        public static void FilledQuad (this PrimitiveBatch<VertexPositionColor> batch, Vector2 topLeft, Vector2 bottomRight, Color color) {
            GradientFilledQuad(batch, topLeft, bottomRight, color, color, color, color);
        }

        public static void GradientFilledQuad (
            this PrimitiveBatch<VertexPositionColor> batch, Vector2 topLeft, Vector2 bottomRight,
            Color topLeftColor, Color topRightColor, Color bottomLeftColor, Color bottomRightColor
        ) {
            // Strip order is top-left, top-right, bottom-left, bottom-right, which gives the
            // triangles (TL, TR, BL) and (TR, BL, BR); these share the TR–BL diagonal and together
            // cover the rectangle. Listing the corners round the edge (TL, TR, BR, BL) would leave
            // part of it uncovered. Each corner's colour is interpolated across its triangles.
            batch.Add(PrimitiveDrawCall.New(PrimitiveType.TriangleStrip, new [] {
                Vertex(topLeft, topLeftColor),
                Vertex(new Vector2(bottomRight.X, topLeft.Y), topRightColor),
                Vertex(new Vector2(topLeft.X, bottomRight.Y), bottomLeftColor),
                Vertex(bottomRight, bottomRightColor)
            }));
        }

        public static void OutlinedQuad (this PrimitiveBatch<VertexPositionColor> batch, Bounds bounds, Color color) {
            OutlinedQuad(batch, bounds.TopLeft, bounds.BottomRight, color);
        }

        public static void OutlinedQuad (this PrimitiveBatch<VertexPositionColor> batch, Vector2 topLeft, Vector2 bottomRight, Color color) {
            // Unlike the strip order above, the corners go round the edge, and topLeft comes again
            // as the fifth vertex so the line strip closes the outline; with only four vertices
            // the left side would be missing.
            batch.Add(PrimitiveDrawCall.New(PrimitiveType.LineStrip, new [] {
                Vertex(topLeft, color),
                Vertex(new Vector2(bottomRight.X, topLeft.Y), color),
                Vertex(bottomRight, color),
                Vertex(new Vector2(topLeft.X, bottomRight.Y), color),
                Vertex(topLeft, color)
            }));
        }

        public static void Line (this PrimitiveBatch<VertexPositionColor> batch, Vector2 start, Vector2 end, Color color) {
            batch.Add(PrimitiveDrawCall.New(PrimitiveType.LineList, new [] {
                Vertex(start, color), Vertex(end, color)
            }));
        }

        /// <summary>
        /// The colour runs from innerColor at innerRadius to outerColor at outerRadius; an inner
        /// radius of 0 gives a filled disc.
        /// </summary>
        public static void FilledRing (
            this PrimitiveBatch<VertexPositionColor> batch, Vector2 center, 
            float innerRadius, float outerRadius, Color innerColor, Color outerColor
        ) {
            // One inner/outer pair per step plus one more: 33 pairs, 66 vertices, since the last
            // pair (angle 2π) repeats the first position and closes the ring.
            var vertices = new VertexPositionColor[(RingSegments + 1) * 2];

            for (int i = 0; i <= RingSegments; i++) {
                // Math.PI makes the expression double before the division, so i / RingSegments is
                // not an integer division; for i = 8 the angle is 2π·8/32 = π/2.
                var angle = Math.PI * 2 * i / RingSegments;
                var direction = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
                // Even slots lie on the inner circle and odd slots on the outer, so each two
                // consecutive pairs form one segment's quad; with innerRadius 0 every even vertex
                // is the centre and the triangles fan out from it.
                vertices[i * 2] = Vertex(center + direction * innerRadius, innerColor);
                vertices[i * 2 + 1] = Vertex(center + direction * outerRadius, outerColor);
            }

            batch.Add(PrimitiveDrawCall.New(PrimitiveType.TriangleStrip, vertices));
        }

        /// <summary>
        /// A border borderSize wide around the box, innerColor at the box edge fading to
        /// outerColor at the border's outer edge. The box itself is left empty.
        /// </summary>
        public static void BorderedBox (
            this PrimitiveBatch<VertexPositionColor> batch, Vector2 topLeft, Vector2 bottomRight,
            Color innerColor, Color outerColor, float borderSize
        ) {
            // Corners in the order TL, TR, BR, BL, each matched by index with the direction in
            // outward that points away from the box at that corner.
            var inner = new [] {
                topLeft, new Vector2(bottomRight.X, topLeft.Y), bottomRight, new Vector2(topLeft.X, bottomRight.Y)
            };
            var outward = new [] {
                new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1)
            };
            var vertices = new VertexPositionColor[10];

            // Five pairs for four corners: i = 4 wraps back to corner 0 through i % 4 and closes
            // the frame. The strip only joins inner to outer points, so nothing is drawn inside
            // the box.
            for (int i = 0; i < 5; i++) {
                var corner = i % 4;
                vertices[i * 2] = Vertex(inner[corner], innerColor);
                // The offset is borderSize on both axes, not along a unit diagonal, so each side's
                // border is borderSize wide: with topLeft (10, 10) and borderSize 4 the outer
                // top-left vertex is (6, 6).
                vertices[i * 2 + 1] = Vertex(inner[corner] + outward[corner] * borderSize, outerColor);
            }

            batch.Add(PrimitiveDrawCall.New(PrimitiveType.TriangleStrip, vertices));
        }

        public static void FilledBorderedBox (
            this PrimitiveBatch<VertexPositionColor> batch, Vector2 topLeft, Vector2 bottomRight,
            Color innerColor, Color outerColor, float borderSize
        ) {
            // The fill is innerColor, the same colour as the border's inner edge, so there is no
            // colour step where the two meet.
            FilledQuad(batch, topLeft, bottomRight, innerColor);
            BorderedBox(batch, topLeft, bottomRight, innerColor, outerColor, borderSize);
        }
    }
}
