/*
 * Adapts ICoercable<T> values to and from plain object form, and declares two attributes: TreatAs,
 * which carries a Type, and IsGameState, which carries no data.
 */
using System;
using Squared.Util;

namespace Labyrinth {
    public static class CoercionExtensionMethods {
        public static object CoerceToObject<T> (this ICoercable<T> val)
            where T : class {
            T result = null;
            val.CoerceTo(out result);
            return result;
        }

        public static void CoerceFromObject<T> (this ICoercable<T> val, object input)
            where T : class {
            // An input that is null or not a T reaches CoerceFrom as null rather than throwing.
            T coerced = (input as T);
            val.CoerceFrom(ref coerced);
        }
    }

    public class TreatAsAttribute : Attribute {
        public Type Type;

        public TreatAsAttribute (Type type) {
            Type = type;
        }
    }

    public class IsGameStateAttribute : Attribute {
        public IsGameStateAttribute () {
        }
    }
}
