using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using LabyrinthModel;

namespace Labyrinth.Render {
    /// <summary>
    /// One corner of a drawn bitmap: position, texture coordinate, multiply colour and add colour,
    /// 28 bytes in all.
    /// </summary>
    public struct BitmapVertex {
        public Vector3 Position;
        public Vector2 TextureCoordinate;
        public Color MultiplyColor;
        public Color AddColor;

        public static readonly VertexElement[] Elements = new [] {
            new VertexElement(
                0, 0, VertexElementFormat.Vector3,
                VertexElementMethod.Default, VertexElementUsage.Position, 0
            ),
            new VertexElement(
                0, 12, VertexElementFormat.Vector2,
                VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0
            ),
            new VertexElement(
                0, 20, VertexElementFormat.Color,
                VertexElementMethod.Default, VertexElementUsage.Color, 0
            ),
            new VertexElement(
                0, 24, VertexElementFormat.Color,
                VertexElementMethod.Default, VertexElementUsage.Color, 1
            ),
        };
    }

    /// <summary>
    /// TextureRegion is in texture coordinates (0..1), Origin is a fraction of the drawn size and
    /// Rotation turns around the origin. The drawn size is the region's texel size times Scale.
    /// </summary>
    public struct BitmapDrawCall {
        public Texture2D Texture;
        public Vector2 Position;
        public Bounds TextureRegion;
        public Color MultiplyColor;
        public Color AddColor;
        public Vector2 Scale;
        public Vector2 Origin;
        public float Rotation;
        public int SortKey;

        public BitmapDrawCall ()
            : this (null, Vector2.Zero) {
        }

        public BitmapDrawCall (Texture2D texture, Vector2 position)
            : this (texture, position, new Bounds(Vector2.Zero, Vector2.One)) {
        }

        public BitmapDrawCall (Texture2D texture, Vector2 position, Bounds textureRegion)
            : this (texture, position, textureRegion, Color.White) {
        }

        public BitmapDrawCall (Texture2D texture, Vector2 position, Bounds textureRegion, Color color)
            : this (texture, position, textureRegion, color, Vector2.One) {
        }

        public BitmapDrawCall (Texture2D texture, Vector2 position, Bounds textureRegion, Color color, float scale)
            : this (texture, position, textureRegion, color, new Vector2(scale, scale)) {
        }

        public BitmapDrawCall (Texture2D texture, Vector2 position, Bounds textureRegion, Color color, Vector2 scale)
            : this (texture, position, textureRegion, color, scale, Vector2.Zero) {
        }

        public BitmapDrawCall (Texture2D texture, Vector2 position, Bounds textureRegion, Color color, Vector2 scale, Vector2 origin)
            : this (texture, position, textureRegion, color, scale, origin, 0f) {
        }

        public BitmapDrawCall (
            Texture2D texture, Vector2 position, Bounds textureRegion, 
            Color color, Vector2 scale, Vector2 origin, float rotation
        ) {
            Texture = texture;
            Position = position;
            TextureRegion = textureRegion;
            MultiplyColor = color;
            AddColor = Color.TransparentBlack;
            Scale = scale;
            Origin = origin;
            Rotation = rotation;
            SortKey = 0;
        }

        public float ScaleF {
            get {
                return Scale.X;
            }
            set {
                Scale = new Vector2(value, value);
            }
        }

        public Color Color {
            get {
                return MultiplyColor;
            }
            set {
                MultiplyColor = value;
            }
        }

        public ImageRef ImageRef {
            set {
                Texture = value.Texture;
                TextureRegion = value.TextureRegion;
            }
        }

        /// <summary>
        /// The drawn size in world units; mirrored regions still give a positive size.
        /// </summary>
        internal Vector2 Size {
            get {
                var region = TextureRegion.Size;
                return new Vector2(
                    Math.Abs(region.X) * Texture.Width, Math.Abs(region.Y) * Texture.Height
                ) * Scale;
            }
        }

        /// <summary>
        /// Swaps the region's edges, so the image is flipped inside the same drawn rectangle.
        /// </summary>
        public void Mirror (bool x, bool y) {
            var region = TextureRegion;
            if (x) {
                TextureRegion.TopLeft.X = region.BottomRight.X;
                TextureRegion.BottomRight.X = region.TopLeft.X;
            }
            if (y) {
                TextureRegion.TopLeft.Y = region.BottomRight.Y;
                TextureRegion.BottomRight.Y = region.TopLeft.Y;
            }
        }

        /// <summary>
        /// Trims the drawn rectangle and the texture region to the part inside clip, ignoring
        /// rotation. Returns false, leaving the call as it was, when nothing is left to draw.
        /// </summary>
        public bool Crop (Bounds clip) {
            var size = Size;
            if ((size.X <= 0) || (size.Y <= 0))
                return false;

            var topLeft = Position - (Origin * size);
            var cropped = Bounds.FromIntersection(new Bounds(topLeft, topLeft + size), clip);
            if (!cropped.HasValue)
                return false;

            var c = cropped.Value;
            var newSize = c.BottomRight - c.TopLeft;
            if ((newSize.X <= 0) || (newSize.Y <= 0))
                return false;

            var regionTopLeft = TextureRegion.TopLeft;
            var regionPerUnit = TextureRegion.Size / size;
            TextureRegion.TopLeft = regionTopLeft + (c.TopLeft - topLeft) * regionPerUnit;
            TextureRegion.BottomRight = regionTopLeft + (c.BottomRight - topLeft) * regionPerUnit;
            Position = c.TopLeft + (Origin * newSize);
            return true;
        }
    }

    /// <summary>
    /// Draws its calls in SortKey order, calls with the same key keeping the order they were added
    /// in. Each call is a quad of two triangles, and runs of calls sharing a texture are drawn
    /// together.
    /// </summary>
    public class BitmapBatch : Batch {
        private List<BitmapDrawCall> _Calls = new List<BitmapDrawCall>();
        private BitmapVertex[] _Vertices;

        public BitmapBatch (Frame frame, int layer, Material material)
            : base(frame, layer, material) {
        }

        public static BitmapBatch New (Frame frame, int layer, Material material) {
            return new BitmapBatch(frame, layer, material);
        }

        public void Add (BitmapDrawCall call) {
            Add(ref call);
        }

        /// <summary>
        /// A call without a texture draws nothing and is not kept.
        /// </summary>
        public void Add (ref BitmapDrawCall call) {
            if (call.Texture != null)
                _Calls.Add(call);
        }

        public override void Prepare () {
            _Calls = _Calls.OrderBy(c => c.SortKey).ToList();
            _Vertices = new BitmapVertex[_Calls.Count * 6];

            var corners = new BitmapVertex[4];
            for (int i = 0; i < _Calls.Count; i++) {
                var call = _Calls[i];
                var size = call.Size;
                var region = call.TextureRegion;
                float cos = (float)Math.Cos(call.Rotation), sin = (float)Math.Sin(call.Rotation);

                // Corners 0 to 3 are top left, top right, bottom left and bottom right.
                for (int j = 0; j < 4; j++) {
                    var corner = new Vector2(j % 2, j / 2);
                    var local = (corner - call.Origin) * size;
                    corners[j] = new BitmapVertex {
                        Position = new Vector3(
                            call.Position.X + (local.X * cos) - (local.Y * sin),
                            call.Position.Y + (local.X * sin) + (local.Y * cos), 0
                        ),
                        TextureCoordinate = region.TopLeft + (corner * region.Size),
                        MultiplyColor = call.MultiplyColor,
                        AddColor = call.AddColor
                    };
                }

                var v = i * 6;
                _Vertices[v + 0] = corners[0];
                _Vertices[v + 1] = corners[1];
                _Vertices[v + 2] = corners[2];
                _Vertices[v + 3] = corners[1];
                _Vertices[v + 4] = corners[3];
                _Vertices[v + 5] = corners[2];
            }
        }

        public override void Issue (DeviceManager manager) {
            if (_Calls.Count == 0)
                return;

            var device = manager.Device;
            Material.Begin(manager);

            for (int i = 0, j; i < _Calls.Count; i = j) {
                var texture = _Calls[i].Texture;
                for (j = i + 1; (j < _Calls.Count) && (_Calls[j].Texture == texture); j++)
                    ;

                device.Textures[0] = texture;
                manager.CommitChanges();
                device.DrawUserPrimitives(PrimitiveType.TriangleList, _Vertices, i * 6, (j - i) * 2);
            }

            Material.End(manager);
        }
    }
}
