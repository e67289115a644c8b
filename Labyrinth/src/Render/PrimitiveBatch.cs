/*
 * Vertex data for a batch flows through these types in order. A PrimitiveBuffer hands out
 * VertexWriters over consecutive ranges of one shared array. Each writer fills its range and turns
 * what it wrote into a PrimitiveDrawCall, whose primitive count comes from its vertex count.
 * PrimitiveBatch keeps only calls with at least one primitive. Issue then draws them between
 * Material.Begin and Material.End, using the indexed path whenever Indices is set.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Labyrinth.Render {
    /// <summary>
    /// A range of a vertex array, optionally indexed, drawn as one DrawUser(Indexed)Primitives
    /// call.
    /// </summary>
    public struct PrimitiveDrawCall<T> where T : struct {
        public PrimitiveType PrimitiveType;
        public T[] Vertices;
        /// <summary>
        /// VertexCount reaches the device only on the indexed path. The non-indexed draw reads just
        /// VertexOffset and PrimitiveCount.
        /// </summary>
        public int VertexOffset, VertexCount;
        public short[] Indices;
        public int IndexOffset;
        public int PrimitiveCount;
    }

    public static class PrimitiveDrawCall {
        public static PrimitiveDrawCall<T> New<T> (PrimitiveType primitiveType, T[] vertices) where T : struct {
            return New(primitiveType, vertices, 0, vertices.Length);
        }

        public static PrimitiveDrawCall<T> New<T> (PrimitiveType primitiveType, T[] vertices, int vertexOffset, int vertexCount) where T : struct {
            // Indices is left null here, so Issue takes the non-indexed path. As an example, a
            // TriangleList of 7 vertices gives 7 / 3 = 2 triangles, and the seventh vertex is not
            // drawn.
            return New(primitiveType, vertices, vertexOffset, vertexCount, null, 0, GetPrimitiveCount(primitiveType, vertexCount));
        }

        public static PrimitiveDrawCall<T> New<T> (
            PrimitiveType primitiveType, T[] vertices, int vertexOffset, int vertexCount, 
            short[] indices, int indexOffset, int primitiveCount
        ) where T : struct {
            return new PrimitiveDrawCall<T> {
                PrimitiveType = primitiveType,
                Vertices = vertices,
                VertexOffset = vertexOffset,
                VertexCount = vertexCount,
                Indices = indices,
                IndexOffset = indexOffset,
                PrimitiveCount = primitiveCount
            };
        }

        /// <summary>
        /// How many primitives vertexCount vertices make; 0 when there are too few for one.
        /// </summary>
        public static int GetPrimitiveCount (PrimitiveType primitiveType, int vertexCount) {
            switch (primitiveType) {
                case PrimitiveType.PointList:
                    return vertexCount;
                case PrimitiveType.LineList:
                    // Integer division drops an unpaired vertex: 5 vertices make 2 lines.
                    return vertexCount / 2;
                case PrimitiveType.LineStrip:
                    return Math.Max(vertexCount - 1, 0);
                case PrimitiveType.TriangleList:
                    return vertexCount / 3;
                default:
                    // The remaining types, triangle strips and fans, add one triangle per vertex
                    // after the first two, so 5 vertices give 3.
                    return Math.Max(vertexCount - 2, 0);
            }
        }
    }

    /// <summary>
    /// Vertices for a batch. The array stays with the draw calls made from it until the frame is
    /// drawn, so disposing the buffer releases nothing.
    /// </summary>
    public class PrimitiveBuffer<T> : IDisposable where T : struct {
        public readonly T[] Buffer;

        /// <summary>
        /// This is the next free index in Buffer. Only GetWriter moves it forward, and nothing
        /// resets it.
        /// </summary>
        private int _Used;

        public PrimitiveBuffer (int capacity) {
            Buffer = new T[capacity];
        }

        /// <summary>
        /// Each writer starts where the previous one's reserved count ends.
        /// </summary>
        public VertexWriter<T> GetWriter (int count) {
            // The reservation is taken before anything is written. GetWriter(6) followed by
            // GetWriter(4) gives writers at offsets 0 and 6, whether or not the first writer fills
            // all six.
            var result = new VertexWriter<T>(Buffer, _Used);
            _Used += count;
            return result;
        }

        public void Dispose () {
        }
    }

    /// <summary>
    /// Writes vertices from Offset on. Count is one past the highest vertex written.
    /// </summary>
    public class VertexWriter<T> where T : struct {
        public readonly T[] Buffer;
        public readonly int Offset;
        public int Count;

        public VertexWriter (T[] buffer, int offset) {
            Buffer = buffer;
            Offset = offset;
        }

        public void Write (T vertex) {
            // Appends right after the highest index written so far. After Write(5, v), Count is 6,
            // so the next plain Write goes to index 6.
            Buffer[Offset + Count] = vertex;
            Count += 1;
        }

        public void Write (int index, T vertex) {
            Buffer[Offset + index] = vertex;
            // Writing below Count leaves Count as it is, so vertices can be filled out of order.
            Count = Math.Max(Count, index + 1);
        }

        public PrimitiveDrawCall<T> GetDrawCall (PrimitiveType primitiveType) {
            // The call covers Offset up to Offset + Count. Any index below Count that was never
            // written is drawn with whatever the array holds there.
            return PrimitiveDrawCall.New(primitiveType, Buffer, Offset, Count);
        }
    }

    /// <summary>
    /// Draws its calls in the order they were added. Calls that make no primitive are not kept.
    /// </summary>
    public class PrimitiveBatch<T> : Batch where T : struct {
        private readonly List<PrimitiveDrawCall<T>> _Calls = new List<PrimitiveDrawCall<T>>();

        public PrimitiveBatch (Frame frame, int layer, Material material)
            : base(frame, layer, material) {
        }

        public static PrimitiveBatch<T> New (Frame frame, int layer, Material material) {
            return new PrimitiveBatch<T>(frame, layer, material);
        }

        public void Add (PrimitiveDrawCall<T> call) {
            // A call too short for one primitive, such as a TriangleList of 2 vertices, is dropped
            // here. Issue therefore never sees a zero count.
            if (call.PrimitiveCount > 0)
                _Calls.Add(call);
        }

        public PrimitiveBuffer<T> CreateBuffer (int capacity) {
            return new PrimitiveBuffer<T>(capacity);
        }

        public override void Issue (DeviceManager manager) {
            // When the batch is empty, Begin and End are skipped as well, so the material is not
            // applied at all.
            if (_Calls.Count == 0)
                return;

            var device = manager.Device;
            Material.Begin(manager);

            // Calls are drawn in the order they were added. Each call is its own draw, and no
            // calls are merged.
            foreach (var call in _Calls) {
                if (call.Indices != null)
                    device.DrawUserIndexedPrimitives(
                        call.PrimitiveType, call.Vertices, call.VertexOffset, call.VertexCount,
                        call.Indices, call.IndexOffset, call.PrimitiveCount
                    );
                else
                    device.DrawUserPrimitives(
                        call.PrimitiveType, call.Vertices, call.VertexOffset, call.PrimitiveCount
                    );
            }

            Material.End(manager);
        }
    }
}
