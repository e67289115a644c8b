// Stand-in for XNA 3.1's Color (Microsoft.Xna.Framework.Graphics): packed A8R8G8B8, as XNA 3.1 defines it.
using System;

namespace Microsoft.Xna.Framework.Graphics.PackedVector {
    public interface IPackedVector {
        Vector4 ToVector4 ();
        void PackFromVector4 (Vector4 vector);
    }
}

namespace Microsoft.Xna.Framework.Graphics {
    /// <summary>
    /// Implements no interface and defines no == operator here, unlike XNA 3.1's Color, which is an
    /// IPackedVector of uint and can be compared with ==.
    /// </summary>
    [Serializable]
    public struct Color {
        private uint _Packed;

        public Color (byte r, byte g, byte b, byte a) {
            _Packed = ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
        }

        public Color (float r, float g, float b, float a)
            : this(Pack(r), Pack(g), Pack(b), Pack(a)) {
        }

        public Color (float r, float g, float b)
            : this(Pack(r), Pack(g), Pack(b), 255) {
        }

        public Color (Color rgb, float a)
            : this(rgb.R, rgb.G, rgb.B, Pack(a)) {
        }

        // Clamped to 0..1 and rounded to the nearest step, as XNA packs a float channel.
        private static byte Pack (float value) {
            if (float.IsNaN(value) || (value < 0f))
                return 0;
            if (value > 1f)
                return 255;
            return (byte)Math.Round((double)(value * 255f));
        }

        // Settable, as in XNA 3.1, so serializers can read a colour back.
        public byte R { get { return (byte)(_Packed >> 16); } set { SetChannel(16, value); } }
        public byte G { get { return (byte)(_Packed >> 8); } set { SetChannel(8, value); } }
        public byte B { get { return (byte)_Packed; } set { SetChannel(0, value); } }
        public byte A { get { return (byte)(_Packed >> 24); } set { SetChannel(24, value); } }

        private void SetChannel (int shift, byte value) {
            _Packed = (_Packed & ~(0xFFu << shift)) | ((uint)value << shift);
        }

        // Fixed point blend, amount clamped to 0..1 and scaled to 16 bits, as XNA 3.1 does it.
        public static Color Lerp (Color value1, Color value2, float amount) {
            int t = (int)Math.Round((double)(MathHelper.Clamp(amount, 0f, 1f) * 65536f));
            return new Color(
                (byte)(value1.R + (((value2.R - value1.R) * t) >> 16)),
                (byte)(value1.G + (((value2.G - value1.G) * t) >> 16)),
                (byte)(value1.B + (((value2.B - value1.B) * t) >> 16)),
                (byte)(value1.A + (((value2.A - value1.A) * t) >> 16))
            );
        }

        public override string ToString () {
            return String.Format("{{R:{0} G:{1} B:{2} A:{3}}}", R, G, B, A);
        }

        public static Color TransparentBlack { get { return new Color(0, 0, 0, 0); } }
        public static Color Black { get { return new Color(0, 0, 0, 255); } }
        public static Color White { get { return new Color(255, 255, 255, 255); } }
        public static Color Red { get { return new Color(255, 0, 0, 255); } }
        public static Color Green { get { return new Color(0, 128, 0, 255); } }
        public static Color Blue { get { return new Color(0, 0, 255, 255); } }
    }
}
