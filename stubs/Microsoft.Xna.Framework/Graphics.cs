// Stand-in for XNA 3.1's graphics (Microsoft.Xna.Framework.Graphics): calls are accepted with their values, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics {
    [Flags]
    public enum SpriteEffects { None = 0, FlipHorizontally = 1, FlipVertically = 256 }
    public enum SpriteBlendMode { None, AlphaBlend }
    public enum SpriteSortMode { Deferred, Immediate }
    public enum SaveStateMode { None }
    public enum SurfaceFormat { Color = 1, Bgr32 = 2 }
    public enum DepthFormat { Depth24Stencil8 = 48 }
    public enum PresentInterval { One = 1, Immediate = int.MinValue }
    public enum SwapEffect { Discard = 1, Copy = 3 }
    public enum RenderTargetUsage { DiscardContents }
    public enum DeviceType { Hardware = 1 }
    public enum ImageFileFormat { Png = 3 }
    public enum TextureUsage { None }
    public enum SetDataOptions { None }
    public enum PrimitiveType { PointList = 1, LineList = 2, LineStrip = 3, TriangleList = 4, TriangleStrip = 5, TriangleFan = 6 }
    public enum Blend { One = 2, SourceAlpha = 5, InverseSourceAlpha = 6 }
    public enum BlendFunction { Add = 1, ReverseSubtract = 3 }
    public enum CompareFunction { Equal = 3, Greater = 5 }
    public enum CullMode { None = 1 }
    public enum StencilOperation { Increment = 7 }
    public enum TextureAddressMode { Wrap = 1, Clamp = 3 }
    public enum VertexElementFormat { Vector2 = 1, Vector3 = 2, Color = 4, Short2 = 6 }
    public enum VertexElementMethod { Default }
    public enum VertexElementUsage { Position, BlendIndices = 2, TextureCoordinate = 5, Color = 10 }

    public abstract class GraphicsResource : IDisposable {
        public GraphicsDevice GraphicsDevice { get; protected set; }

        /// <summary>
        /// Nothing is released here. In XNA, disposing a graphics resource frees its device memory
        /// and marks it as disposed.
        /// </summary>
        public void Dispose () {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose (bool disposing) {
        }
    }

    public abstract class Texture : GraphicsResource {
    }

    // Keeps the bytes given to SetData per level; Save writes a PNG of its size (the kept pixels when the format is Color).
    public class Texture2D : Texture {
        private readonly Dictionary<int, byte[]> _Levels = new Dictionary<int, byte[]>();

        private readonly SurfaceFormat _Format;

        public int Width { get; private set; }
        public int Height { get; private set; }

        public Texture2D (GraphicsDevice graphicsDevice, int width, int height, int numberLevels, TextureUsage usage, SurfaceFormat format) {
            if ((width <= 0) || (height <= 0))
                throw new ArgumentOutOfRangeException("width");
            GraphicsDevice = graphicsDevice;
            Width = width;
            Height = height;
            _Format = format;
        }

        public static Texture2D FromFile (GraphicsDevice graphicsDevice, string filename) {
            using (var stream = File.OpenRead(filename))
                return FromFile(graphicsDevice, stream);
        }

        // Takes the size from a PNG's header, or from System.Drawing for other formats; the pixels are not kept.
        internal static Texture2D FromFile (GraphicsDevice graphicsDevice, Stream textureStream) {
            var header = new byte[24];
            int read = textureStream.Read(header, 0, 24);
            if ((read == 24) && (header[0] == 0x89) && (header[1] == 'P') && (header[2] == 'N') && (header[3] == 'G')) {
                Func<int, int> int32 = (i) => (header[i] << 24) | (header[i + 1] << 16) | (header[i + 2] << 8) | header[i + 3];
                return new Texture2D(graphicsDevice, int32(16), int32(20), 1, TextureUsage.None, SurfaceFormat.Color);
            }
            textureStream.Seek(-read, SeekOrigin.Current);
            using (var image = System.Drawing.Image.FromStream(textureStream))
                return new Texture2D(graphicsDevice, image.Width, image.Height, 1, TextureUsage.None, SurfaceFormat.Color);
        }

        /// <summary>
        /// The data is kept here only so that Save can write it out later. In XNA it is uploaded to
        /// the texture on the device.
        /// </summary>
        public void SetData<T> (int level, Rectangle? rect, T[] data, int startIndex, int elementCount, SetDataOptions options) where T : struct {
            if (rect.HasValue)
                throw new NotSupportedException("The stand-in sets whole levels only.");
            int size = Marshal.SizeOf(typeof(T));
            var bytes = new byte[elementCount * size];
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try {
                Marshal.Copy(Marshal.UnsafeAddrOfPinnedArrayElement(data, startIndex), bytes, 0, bytes.Length);
            } finally {
                handle.Free();
            }
            _Levels[level] = bytes;
        }

        public void Save (string filename, ImageFileFormat format) {
            using (var bitmap = new System.Drawing.Bitmap(Width, Height, PixelFormat.Format32bppArgb)) {
                byte[] bytes;
                if ((_Format == SurfaceFormat.Color) && _Levels.TryGetValue(0, out bytes) && (bytes.Length == Width * Height * 4)) {
                    var bits = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    for (int y = 0; y < Height; y++)
                        Marshal.Copy(bytes, y * Width * 4, bits.Scan0 + y * bits.Stride, Width * 4);
                    bitmap.UnlockBits(bits);
                }
                bitmap.Save(filename, ImageFormat.Png);
            }
        }
    }

    public class ResolveTexture2D : Texture2D {
        public ResolveTexture2D (GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format)
            : base(graphicsDevice, width, height, numberLevels, TextureUsage.None, format) {
        }
    }

    public class RenderTarget2D : GraphicsResource {
        private readonly Texture2D _Texture;

        public RenderTarget2D (GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format, RenderTargetUsage usage) {
            GraphicsDevice = graphicsDevice;
            _Texture = new Texture2D(graphicsDevice, width, height, numberLevels, TextureUsage.None, format);
        }

        public Texture2D GetTexture () {
            return _Texture;
        }
    }

    public struct Viewport {
        public int Width, Height;
    }

    public class PresentationParameters {
        public int BackBufferWidth, BackBufferHeight, BackBufferCount;
        public SurfaceFormat BackBufferFormat;
        public PresentInterval PresentationInterval;
        public SwapEffect SwapEffect;

        internal PresentationParameters Clone () {
            return (PresentationParameters)MemberwiseClone();
        }
    }

    public class RenderState {
        public bool AlphaBlendEnable { get; set; }
        public bool AlphaTestEnable { get; set; }
        public CompareFunction AlphaFunction { get; set; }
        public int ReferenceAlpha { get; set; }
        public BlendFunction BlendFunction { get; set; }
        public Blend SourceBlend { get; set; }
        public Blend DestinationBlend { get; set; }
        public bool SeparateAlphaBlendEnabled { get; set; }
        public CullMode CullMode { get; set; }
        public bool ScissorTestEnable { get; set; }
        public bool StencilEnable { get; set; }
        public CompareFunction StencilFunction { get; set; }
        public StencilOperation StencilPass { get; set; }
        public int ReferenceStencil { get; set; }
    }

    public class SamplerState {
        public TextureAddressMode AddressU { get; set; }
        public TextureAddressMode AddressV { get; set; }
        public float MipMapLevelOfDetailBias { get; set; }
    }

    public sealed class SamplerStateCollection {
        private readonly SamplerState[] _States = new SamplerState[16];

        public SamplerState this[int index] {
            get { return _States[index] ?? (_States[index] = new SamplerState { AddressU = TextureAddressMode.Wrap, AddressV = TextureAddressMode.Wrap }); }
        }
    }

    public sealed class TextureCollection {
        private readonly Texture[] _Textures = new Texture[16];

        public Texture this[int index] {
            get { return _Textures[index]; }
            set { _Textures[index] = value; }
        }
    }

    public struct VertexElement {
        public VertexElement (short stream, short offset, VertexElementFormat elementFormat, VertexElementMethod elementMethod, VertexElementUsage elementUsage, byte usageIndex) {
        }
    }

    public class VertexDeclaration : GraphicsResource {
        public VertexDeclaration (GraphicsDevice graphicsDevice, VertexElement[] elements) {
            GraphicsDevice = graphicsDevice;
        }
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VertexPositionColor {
        public Vector3 Position;
        public Color Color;

        public static readonly VertexElement[] VertexElements = {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Color, VertexElementMethod.Default, VertexElementUsage.Color, 0)
        };

        public VertexPositionColor (Vector3 position, Color color) {
            Position = position;
            Color = color;
        }
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VertexPositionColorTexture {
        public Vector3 Position;
        public Color Color;
        public Vector2 TextureCoordinate;

        public static readonly VertexElement[] VertexElements = {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Color, VertexElementMethod.Default, VertexElementUsage.Color, 0),
            new VertexElement(0, 16, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
        };

        public VertexPositionColorTexture (Vector3 position, Color color, Vector2 textureCoordinate) {
            Position = position;
            Color = color;
            TextureCoordinate = textureCoordinate;
        }
    }

    public sealed class GraphicsDeviceCapabilities {
    }

    public sealed class GraphicsAdapter {
        internal static readonly GraphicsAdapter DefaultAdapter = new GraphicsAdapter();

        /// <summary>
        /// The device type is ignored, and the returned object is always empty. XNA reports the
        /// adapter's real capabilities here.
        /// </summary>
        public GraphicsDeviceCapabilities GetCapabilities (DeviceType deviceType) {
            return new GraphicsDeviceCapabilities();
        }
    }

    public class GraphicsDevice {
        private readonly PresentationParameters _PresentationParameters;
        private readonly System.Diagnostics.Stopwatch _Display = System.Diagnostics.Stopwatch.StartNew();

        public RenderState RenderState { get; private set; }
        public SamplerStateCollection SamplerStates { get; private set; }
        public TextureCollection Textures { get; private set; }
        public Viewport Viewport { get; private set; }
        public Rectangle ScissorRectangle { get; set; }
        public VertexDeclaration VertexDeclaration { get; set; }

#pragma warning disable 67
        /// <summary>
        /// This event is never raised in the stub. XNA raises it when the graphics device is lost.
        /// </summary>
        public event EventHandler DeviceLost;
#pragma warning restore 67

        internal GraphicsDevice (PresentationParameters presentationParameters) {
            RenderState = new RenderState();
            SamplerStates = new SamplerStateCollection();
            Textures = new TextureCollection();
            _PresentationParameters = presentationParameters.Clone();
            ResetViewport();
        }

        public PresentationParameters PresentationParameters {
            get { return _PresentationParameters; }
        }

        private void ResetViewport () {
            Viewport = new Viewport { Width = _PresentationParameters.BackBufferWidth, Height = _PresentationParameters.BackBufferHeight };
            ScissorRectangle = new Rectangle(0, 0, Viewport.Width, Viewport.Height);
        }

        internal void Reset (PresentationParameters presentationParameters) {
            foreach (var field in typeof(PresentationParameters).GetFields())
                field.SetValue(_PresentationParameters, field.GetValue(presentationParameters));
            ResetViewport();
        }

        /// <summary>
        /// The colour is ignored, and nothing is cleared. XNA fills the current render target with
        /// it.
        /// </summary>
        public void Clear (Color color) {
        }

        // A 60 Hz display: with PresentInterval.One a frame is shown at the next vertical retrace, so the present waits
        // for it; Immediate shows it at once.
        internal void Present () {
            if (_PresentationParameters.PresentationInterval != PresentInterval.One)
                return;
            const long retrace = TimeSpan.TicksPerSecond / 60;
            long now = _Display.Elapsed.Ticks, next = (now / retrace + 1) * retrace;
            while ((now = _Display.Elapsed.Ticks) < next)
                System.Threading.Thread.Sleep((int)Math.Ceiling((next - now) / (double)TimeSpan.TicksPerMillisecond));
        }

        /// <summary>
        /// The render target is not switched. So the texture from RenderTarget2D.GetTexture keeps
        /// whatever SetData last gave it, unlike XNA, where it holds what was drawn to the target.
        /// </summary>
        public void SetRenderTarget (int renderTargetIndex, RenderTarget2D renderTarget) {
        }

        /// <summary>
        /// The resolve target is left unchanged here. In XNA, the back buffer's contents are copied
        /// into it.
        /// </summary>
        public void ResolveBackBuffer (ResolveTexture2D resolveTarget) {
        }

        public void DrawUserPrimitives<T> (PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount) where T : struct {
        }

        public void DrawUserIndexedPrimitives<T> (PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices, short[] indexData, int indexOffset, int primitiveCount) where T : struct {
        }

        public void DrawUserIndexedPrimitives<T> (PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices, int[] indexData, int indexOffset, int primitiveCount) where T : struct {
        }
    }

    public sealed class EffectParameter {
        internal readonly string Name;

        internal EffectParameter (string name) {
            Name = name;
        }

        /// <summary>
        /// None of the SetValue overloads store their value, so an effect keeps no parameter state.
        /// XNA records the value for the effect to use.
        /// </summary>
        public void SetValue (float value) {
        }

        public void SetValue (Vector2 value) {
        }

        public void SetValue (Matrix value) {
        }

        public void SetValue (Texture value) {
        }
    }

    public sealed class EffectParameterCollection {
        private readonly List<EffectParameter> _Items;

        internal EffectParameterCollection (List<EffectParameter> items) {
            _Items = items;
        }

        public EffectParameter this[string name] { get { return _Items.Find((p) => p.Name == name); } }
    }

    public sealed class EffectPass {
        internal EffectPass () {
        }

        public void Begin () {
        }

        public void End () {
        }
    }

    public sealed class EffectPassCollection {
        private readonly EffectPass[] _Items;

        internal EffectPassCollection (EffectPass[] items) {
            _Items = items;
        }

        public EffectPass this[int index] { get { return _Items[index]; } }
    }

    public sealed class EffectTechnique {
        internal readonly string Name;
        public EffectPassCollection Passes { get; private set; }

        internal EffectTechnique (string name) {
            Name = name;
            Passes = new EffectPassCollection(new[] { new EffectPass() });
        }
    }

    public sealed class EffectTechniqueCollection {
        private readonly List<EffectTechnique> _Items;

        internal EffectTechniqueCollection (List<EffectTechnique> items) {
            _Items = items;
        }

        public EffectTechnique this[string name] { get { return _Items.Find((t) => t.Name == name); } }
    }

    // An effect is its techniques (one pass each) and parameters, named in its description file (see ContentManager).
    public class Effect : GraphicsResource {
        private readonly string[] _TechniqueNames, _ParameterNames;
        private bool _Begun;

        public EffectTechniqueCollection Techniques { get; private set; }
        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechnique CurrentTechnique { get; set; }

        internal Effect (GraphicsDevice graphicsDevice, string[] techniqueNames, string[] parameterNames) {
            GraphicsDevice = graphicsDevice;
            _TechniqueNames = techniqueNames;
            _ParameterNames = parameterNames;
            Techniques = new EffectTechniqueCollection(new List<EffectTechnique>(Array.ConvertAll(techniqueNames, (n) => new EffectTechnique(n))));
            Parameters = new EffectParameterCollection(new List<EffectParameter>(Array.ConvertAll(parameterNames, (n) => new EffectParameter(n))));
            CurrentTechnique = (techniqueNames.Length > 0) ? Techniques[techniqueNames[0]] : null;
        }

        public virtual Effect Clone (GraphicsDevice device) {
            var result = new Effect(device, _TechniqueNames, _ParameterNames);
            if (CurrentTechnique != null)
                result.CurrentTechnique = result.Techniques[CurrentTechnique.Name];
            return result;
        }

        public void Begin () {
            if (_Begun)
                throw new InvalidOperationException("Begin was called twice without End.");
            _Begun = true;
        }

        public void End () {
            _Begun = false;
        }

        public void CommitChanges () {
        }
    }

    // LineSpacing and MeasureString come from its description file (see ContentManager): every character is CharacterWidth wide.
    public class SpriteFont {
        private readonly float _Spacing, _CharacterWidth;

        public int LineSpacing { get; set; }

        internal SpriteFont (int lineSpacing, float spacing, float characterWidth) {
            LineSpacing = lineSpacing;
            _Spacing = spacing;
            _CharacterWidth = characterWidth;
        }

        public Vector2 MeasureString (string text) {
            // A null text gives a zero size here. XNA throws ArgumentNullException for null text.
            if (String.IsNullOrEmpty(text))
                return Vector2.Zero;
            var lines = text.Replace("\r", "").Split('\n');
            float width = 0;
            foreach (var line in lines)
                if (line.Length > 0)
                    width = Math.Max(width, line.Length * _CharacterWidth + (line.Length - 1) * _Spacing);
            return new Vector2(width, lines.Length * LineSpacing);
        }
    }

    public class SpriteBatch : GraphicsResource {
        private bool _Begun;

        public SpriteBatch (GraphicsDevice graphicsDevice) {
            if (graphicsDevice == null)
                throw new ArgumentNullException("graphicsDevice");
            GraphicsDevice = graphicsDevice;
        }

        public void Begin () {
            Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None, Matrix.Identity);
        }

        public void Begin (SpriteBlendMode blendMode) {
            Begin(blendMode, SpriteSortMode.Deferred, SaveStateMode.None, Matrix.Identity);
        }

        public void Begin (SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode) {
            Begin(blendMode, sortMode, stateMode, Matrix.Identity);
        }

        public void Begin (SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode, Matrix transformMatrix) {
            if (_Begun)
                throw new InvalidOperationException("Begin cannot be called again until End has been successfully called.");
            _Begun = true;
        }

        private void CheckBegun (object item) {
            if (item == null)
                throw new ArgumentNullException();
            if (!_Begun)
                throw new InvalidOperationException("Begin must be called successfully before a Draw can be called.");
        }

        public void Draw (Texture2D texture, Vector2 position, Color color) {
            CheckBegun(texture);
        }

        public void Draw (Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color) {
            CheckBegun(texture);
        }

        public void Draw (Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, SpriteEffects effects, float layerDepth) {
            CheckBegun(texture);
        }

        public void DrawString (SpriteFont spriteFont, string text, Vector2 position, Color color) {
            CheckBegun(spriteFont);
        }

        public void DrawString (SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) {
            CheckBegun(spriteFont);
        }

        public void End () {
            if (!_Begun)
                throw new InvalidOperationException("Begin must be called before End can be called.");
            _Begun = false;
        }
    }
}
