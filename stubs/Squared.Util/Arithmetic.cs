// Stand-in for Squared.Util's Arithmetic helpers (Clamp, Wrap, Pulse, Lerp), also as extension methods.
using System;

namespace Squared.Util {
    public static class Arithmetic {
        public static int Clamp (this int value, int min, int max) {
            return Math.Min(Math.Max(value, min), max);
        }

        public static float Clamp (this float value, float min, float max) {
            return Math.Min(Math.Max(value, min), max);
        }

        public static double Clamp (this double value, double min, double max) {
            return Math.Min(Math.Max(value, min), max);
        }

        // Integers wrap into min..max inclusive.
        public static int Wrap (this int value, int min, int max) {
            int range = max - min + 1;
            int r = (value - min) % range;
            return ((r < 0) ? r + range : r) + min;
        }

        // Floats wrap into [min, max).
        public static float Wrap (this float value, float min, float max) {
            float range = max - min;
            float r = (value - min) % range;
            return ((r < 0) ? r + range : r) + min;
        }

        public static float Lerp (this float a, float b, float amount) {
            return a + (b - a) * amount;
        }

        // A triangle wave of period 1: min at whole numbers, max halfway between them.
        public static float Pulse (this float value, float min, float max) {
            float p = value % 1f;
            if (p < 0)
                p += 1f;
            p = (p < 0.5f) ? p * 2f : (1f - p) * 2f;
            return min + (max - min) * p;
        }
    }
}
