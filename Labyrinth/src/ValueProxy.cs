/*
 * Wraps values behind IValueProxy so callers can read them without knowing where they come from.
 * ValueProxy calls an untyped delegate, TypedValueProxy calls a typed one, and ConstantValueProxy
 * holds a fixed value and is tagged IConstant. ObjectInfoCache and ObjectFieldCache are plain
 * dictionaries mapping an object, then a field name, to a proxy. The extension methods convert
 * values among bool, int and float by trying the typed interfaces first and then falling back to
 * As<T>, which unboxes or uses Convert.ChangeType.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Labyrinth {
    public class ValueProxy : IValueProxy {
        private Func<object> _Proxy;

        public ValueProxy (Func<object> proxy) {
            _Proxy = proxy;
        }

        /// <summary>
        /// The delegate runs on every call; nothing is cached.
        /// </summary>
        public object GetValue () {
            return _Proxy();
        }

        public Type GetValueType () {
            // The type is taken from the current value, so it can differ between calls, and a null
            // value throws NullReferenceException.
            var value = _Proxy();
                
            return value.GetType();
        }
    }

    public class TypedValueProxy<T> : IValueProxy<T> {
        private Func<T> _Proxy;

        private static IComparer<T> Comparer;
        private static Type ValueType;

        static TypedValueProxy () {
            ValueType = typeof(T);
            Comparer = System.Collections.Generic.Comparer<T>.Default;
        }

        public TypedValueProxy (Func<T> proxy) {
            _Proxy = proxy;
        }

        public T GetValue () {
            return _Proxy();
        }

        object IValueProxy.GetValue () {
            return _Proxy();
        }

        public Type GetValueType () {
            // Reports the declared T rather than the runtime type of the value.
            return ValueType;
        }
    }

    public class ConstantValueProxy<T> : IValueProxy<T>, IConstant {
        private T _Value;

        private static IComparer<T> Comparer;
        private static Type ValueType;

        static ConstantValueProxy () {
            ValueType = typeof(T);
            Comparer = System.Collections.Generic.Comparer<T>.Default;
        }

        public ConstantValueProxy (T value) {
            // A proxy can't be wrapped as a constant; passing one throws.
            if (value is IValueProxy)
                throw new Exception("wtf");

            _Value = value;
        }

        public T GetValue () {
            return _Value;
        }

        object IValueProxy.GetValue () {
            return _Value;
        }

        public Type GetValueType () {
            return ValueType;
        }
    }

    public class ObjectInfoCache : Dictionary<object, ObjectFieldCache> {
    }

    public class ObjectFieldCache : Dictionary<string, IValueProxy> {
    }

    public static class ValueProxyExtensions {
        public static bool IsConstant (this IValueProxy valueProxy) {
            return valueProxy is IConstant;
        } 

        public static T As<T> (this IValueProxy<T> valueProxy) {
            return valueProxy.GetValue();
        }

        public static bool AsBool (this IValueProxy<float> floatProxy) {
            // Floats count as true from 0.5 up: 0.49 is false and 0.5 is true.
            return floatProxy.GetValue() >= 0.5f;
        }

        public static bool AsBool (this IValueProxy<int> intProxy) {
            return intProxy.GetValue() != 0;
        }

        public static int AsInt (this IValueProxy<float> floatProxy) {
            // The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
            return (int)floatProxy.GetValue();
        }

        public static int AsInt (this IValueProxy<bool> boolProxy) {
            return boolProxy.GetValue() ? 1 : 0;
        }

        public static float AsFloat (this IValueProxy<int> intProxy) {
            return intProxy.GetValue();
        }

        public static float AsFloat (this IValueProxy<bool> boolProxy) {
            return boolProxy.GetValue() ? 1.0f : 0.0f;
        }

        /// <summary>
        /// Tries the typed interfaces in the order bool, float, int; otherwise As&lt;bool&gt;
        /// unboxes or converts the boxed value.
        /// </summary>
        public static bool AsBool (this IValueProxy valueProxy) {
            {
                var tv = valueProxy as IValueProxy<bool>;
                if (tv != null)
                    return tv.GetValue();
            }

            {
                var tv = valueProxy as IValueProxy<float>;
                if (tv != null)
                    return tv.AsBool();
            }

            {
                var tv = valueProxy as IValueProxy<int>;
                if (tv != null)
                    return tv.AsBool();
            }

            // valueProxy is the untyped interface here, so this calls the As<T>(IValueProxy)
            // overload below.
            return valueProxy.As<bool>();
        }

        public static int AsInt (this IValueProxy valueProxy) {
            {
                var tv = valueProxy as IValueProxy<int>;
                if (tv != null)
                    return tv.GetValue();
            }

            {
                var tv = valueProxy as IValueProxy<float>;
                if (tv != null)
                    return tv.AsInt();
            }

            {
                var tv = valueProxy as IValueProxy<bool>;
                if (tv != null)
                    return tv.AsInt();
            }

            return valueProxy.As<int>();
        }

        public static float AsFloat (this IValueProxy valueProxy) {
            {
                var tv = valueProxy as IValueProxy<float>;
                if (tv != null)
                    return tv.GetValue();
            }

            {
                var tv = valueProxy as IValueProxy<int>;
                if (tv != null)
                    return tv.AsFloat();
            }

            {
                var tv = valueProxy as IValueProxy<bool>;
                if (tv != null)
                    return tv.AsFloat();
            }

            return valueProxy.As<float>();
        }

        public static T As<T> (this IValueProxy valueProxy) {
            {
                var tv = valueProxy as IValueProxy<T>;
                if (tv != null)
                    return tv.GetValue();
            }

            // Used when the proxy isn't typed as T. A value that already is a T is returned as is.
            // An IConvertible goes through Convert.ChangeType with the current culture, which
            // rounds rather than truncates: a boxed double 2.5 becomes int 2, unlike AsInt on a
            // float proxy. Anything else falls through to a plain cast, which fails for an
            // incompatible type.
            var boxed = valueProxy.GetValue();
            if (boxed is T)
                return (T)boxed;
            else if (boxed is IConvertible)
                return (T)Convert.ChangeType(boxed, typeof(T), CultureInfo.CurrentCulture);
            else
                return (T)boxed;
        }
    }
}
