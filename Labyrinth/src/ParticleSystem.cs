/*
 * Stores live particles in an unordered list, lets a caller-supplied delegate update them each
 * tick, and draws each particle as a textured quad through a clone of the given effect. Spawn
 * accepts only particles inside the camera bounds. Draw copies each particle into four vertices
 * that differ only in their corner index. It issues one indexed draw call per block of up to
 * ParticleBatchSize particles, and every block uses one shared static index pattern. A separate
 * content reader loads textures through a caller-owned byte buffer, reusing it for every mip
 * level.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Util;

namespace Labyrinth
{
    /// <summary>
    /// Fields are laid out by hand to match Elements: Position at byte 0, Params at 8, Color at 20
    /// and the Corner/Unused pair at 24, so a vertex spans 28 bytes.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Explicit)]
    public unsafe struct ParticleVertex
    {
        [FieldOffset(0)]
        public Vector2 Position;
        [FieldOffset(8)]
        public Vector3 Params;
        [FieldOffset(20)]
        public Color Color;
        [FieldOffset(24)]
        public short Corner;
        [FieldOffset(26)]
        public short Unused;

        /// <summary>
        /// Offsets are computed from the field sizes, giving 0, 8, 20 and 24, the same as the
        /// FieldOffset values above; the last element reads Corner and Unused together as one
        /// Short2 tagged BlendIndices.
        /// </summary>
        public static readonly VertexElement[] Elements = new [] {
            new VertexElement(
                0, 0, VertexElementFormat.Vector2, 
                VertexElementMethod.Default, VertexElementUsage.Position, 0
            ),
            new VertexElement(
                0, (short)sizeof(Vector2), VertexElementFormat.Vector3, 
                VertexElementMethod.Default, VertexElementUsage.Position, 1
            ),
            new VertexElement(
                0, (short)(sizeof(Vector2) + sizeof(Vector3)), VertexElementFormat.Color, 
                VertexElementMethod.Default, VertexElementUsage.Color, 0
            ),
            new VertexElement(
                0, (short)(sizeof(Vector2) + sizeof(Vector3) + sizeof(Color)), VertexElementFormat.Short2, 
                VertexElementMethod.Default, VertexElementUsage.BlendIndices, 0
            ),
        };

        public static int SizeInBytes {
            get {
                return sizeof(ParticleVertex);
            }
        }
    }

    public class ParticleSystem {
        public const int InitialCapacity = 256;
        public const int ParticleBatchSize = 256;
        public const int IndexBatchSize = ParticleBatchSize * 6;

        /// <summary>
        /// Holds one index pattern for ParticleBatchSize quads, shared by every system and every
        /// draw call, so a single call can cover at most that many particles.
        /// </summary>
        static readonly short[] _IndexBatch;

        static ParticleSystem () {
            _IndexBatch = GenerateIndices(IndexBatchSize);
        }

        /// <summary>
        /// The updater gets the list's enumerator by reference, so it walks the live particle
        /// storage itself; Update does nothing else, so any change to particles is the delegate's
        /// work.
        /// </summary>
        public delegate void Updater (ref UnorderedList<Particle>.Enumerator particles);

        private UnorderedList<Particle> _Particles;
        private Texture2D _Texture;
        private Updater _Updater;
        private Camera _Camera;
        private Render.Material _Material;

        public ParticleSystem (Camera camera, Effect effect, Texture2D texture, Action<Render.DeviceManager> setBlendMode, Updater updater) {
            _Particles = new UnorderedList<Particle>(InitialCapacity);
            _Texture = texture;
            _Updater = updater;
            _Camera = camera;

            // SetEffect reads _Texture, so the texture must be assigned before this call.
            SetEffect(effect, setBlendMode);
        }

        public void SetEffect (Effect effect, Action<Render.DeviceManager> setBlendMode) {
            // Works on a clone so the technique and texture parameters set here leave the passed
            // effect unchanged; the effect must provide a ParticleTechnique technique and
            // ParticleTextureSize and ParticleTexture parameters.
            effect = effect.Clone(effect.GraphicsDevice);
            effect.CurrentTechnique = effect.Techniques["ParticleTechnique"];
            effect.Parameters["ParticleTextureSize"].SetValue(new Vector2(_Texture.Width, _Texture.Height));
            effect.Parameters["ParticleTexture"].SetValue(_Texture);

            var declaration = new VertexDeclaration(effect.GraphicsDevice, ParticleVertex.Elements);
            var effectMaterial = new Render.EffectMaterial(declaration, effect);

            // Wraps the effect material together with the blend mode callback; every later Draw
            // uses this material.
            _Material = new Render.DelegateMaterial(
                effectMaterial, new Action<Render.DeviceManager>[] { setBlendMode }, null
            );
        }

        /// <summary>
        /// Builds two triangles per quad from each group of four vertices, corners 0,1,3 and 1,2,3.
        /// For 12 indices the result is 0,1,3,1,2,3,4,5,7,5,6,7. Counters are shorts.
        /// </summary>
        protected static unsafe short[] GenerateIndices (int numIndices) {
            int numVertices = numIndices / 6;
            int numBatchVertices = numVertices * 4;

            var result = new short[numIndices];

            fixed (short* pIndices = &result[0]) {
                short vertex = 0;
                short destIndex = 0;
                while (vertex < numBatchVertices) {
                    pIndices[destIndex + 0] = (short)(vertex + 0);
                    pIndices[destIndex + 1] = (short)(vertex + 1);
                    pIndices[destIndex + 2] = (short)(vertex + 3);
                    pIndices[destIndex + 3] = (short)(vertex + 1);
                    pIndices[destIndex + 4] = (short)(vertex + 2);
                    pIndices[destIndex + 5] = (short)(vertex + 3);

                    vertex += 4;
                    destIndex += 6;
                }
            }

            return result;
        }

        public void Update () {
            var enumerator = _Particles.GetEnumerator();
            _Updater(ref enumerator);
        }

        public unsafe void Draw (Render.Frame frame, int layer) {
            var count = _Particles.Count;
            if (count <= 0)
                return;

            var particles = _Particles.GetBuffer();

            using (var topBatch = Render.PrimitiveBatch<ParticleVertex>.New(
                frame, layer, _Material
            )) {
                var pv = default(ParticleVertex);
                pv.Unused = 0;

                // Splits the particles into blocks that fit the shared index pattern. With 600
                // particles the blocks hold 256, 256 and 88, and the last one writes 352 vertices
                // and draws 176 triangles.
                for (int i = 0; i < count; i += ParticleBatchSize) {
                    var batchCount = Math.Min(ParticleBatchSize, count - i);
                    using (var vb = topBatch.CreateBuffer(batchCount * 4)) fixed (ParticleVertex* pVertices = &vb.Buffer[0]) {
                        fixed (Particle* pParticles = &particles[i]) {
                            int index = 0, destIndex = 0;
                            for (; index < batchCount; index++) {
                                var pParticle = &pParticles[index];
                                pv.Position = pParticle->Position;
                                pv.Params.X = pParticle->Opacity;
                                pv.Params.Y = pParticle->Scale;
                                pv.Params.Z = pParticle->Rotation;
                                pv.Color = pParticle->Color;

                                // Writes the same particle data four times, changing only Corner
                                // (mirrored into Unused) from 0 to 3, which matches the
                                // four-vertex quad layout GenerateIndices expects.
                                for (short j = 0; j < 4; j++) {
                                    pv.Unused = pv.Corner = j;
                                    pVertices[destIndex] = pv;
                                    destIndex += 1;
                                }
                            }
                        }

                        // Each block starts at index 0 of the shared pattern because its vertices
                        // are numbered from 0 in their own buffer; each particle draws two
                        // triangles.
                        topBatch.Add(
                            Render.PrimitiveDrawCall.New<ParticleVertex>(
                                PrimitiveType.TriangleList, vb.Buffer, 0, batchCount * 4,
                                _IndexBatch, 0, batchCount * 2
                            )
                        );
                    }
                }
            }
        }

        /// <summary>
        /// A particle whose position lies outside the camera bounds at spawn time is dropped
        /// without notice.
        /// </summary>
        public void Spawn (Particle particle) {
            var cameraBounds = _Camera.Bounds;
            if (!cameraBounds.Contains(particle.Position))
                return;

            _Particles.Add(ref particle);
        }
    }

    /// <summary>
    /// Reads a texture record as format, width, height and level count, then for each level a byte
    /// size followed by that many bytes. Every level passes through the one Buffer given to the
    /// constructor, so it must be at least as large as the biggest level; a negative or larger size
    /// throws InvalidDataException.
    /// </summary>
    public class GarbagelessTexture2DReader : Microsoft.Xna.Framework.Content.ContentTypeReader<Texture2D> {
        public readonly GraphicsDevice GraphicsDevice;
        public readonly byte[] Buffer;

        public GarbagelessTexture2DReader (GraphicsDevice graphicsDevice, byte[] buffer) {
            GraphicsDevice = graphicsDevice;
            Buffer = buffer;
        }

        protected override Texture2D Read(Microsoft.Xna.Framework.Content.ContentReader input, Texture2D existingInstance) {
            SurfaceFormat format = (SurfaceFormat)input.ReadInt32();
            int width = input.ReadInt32();
            int height = input.ReadInt32();
            int levelCount = input.ReadInt32();

            Texture2D result = new Texture2D(GraphicsDevice, width, height, levelCount, TextureUsage.None, format);

            for (int i = 0; i < levelCount; i++) {
                int sizeInBytes = input.ReadInt32();

                if ((sizeInBytes < 0) || (sizeInBytes > Buffer.Length))
                    throw new System.IO.InvalidDataException(String.Format("sizeof(level{0}, w{1}h{2}nl{3}) = {4}", i, width, height, levelCount, sizeInBytes));

                int remainder = sizeInBytes;
                int offset = 0;

                // Read may return fewer bytes than asked, so it repeats until the whole level is
                // in Buffer.
                while (remainder > 0) {
                    int read = input.Read(Buffer, offset, remainder);
                    offset += read;
                    remainder -= read;
                }

                // A null rectangle writes the full level i from the first sizeInBytes bytes of
                // Buffer.
                result.SetData<byte>(i, null, Buffer, 0, sizeInBytes, SetDataOptions.None);
            }

            return result;
        }
    }
}
