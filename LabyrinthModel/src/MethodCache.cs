/*
 * Resolves methods on one target object by name into delegates of type T, and remembers the result
 * for each name so reflection runs once per name. The lookup matches the argument types fixed at
 * construction. It searches instance and static, public and non-public methods, including
 * inherited statics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LabyrinthModel {
    public class MethodCache<T>
        where T : class {
        private readonly Type _Type;
        private Type[] _ArgumentTypes;
        private Dictionary<string, T> _Cache = new Dictionary<string, T>();

        public readonly object Target;

        public MethodCache (object target, Type[] argumentTypes) {
            Target = target;
            _Type = Target.GetType();
            _ArgumentTypes = argumentTypes;
        }

        public T Get (string name, bool throwOnError) {
            if (name == null) {
                if (throwOnError)
                    throw new Exception("Null handler not allowed");
                return null;
            }

            T result = null;
            // Misses are cached as null too. A later request for that name then returns null
            // straight from the cache without searching again, whatever throwOnError is.
            if (!_Cache.TryGetValue(name, out result)) {
                var flags = BindingFlags.Instance | BindingFlags.Static |
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
                var method = _Type.GetMethod(name, flags, null, _ArgumentTypes, new ParameterModifier[0]);
                if (method == null) {
                    if (throwOnError)
                        throw new Exception(String.Format("Target {0} has no method named {1}", Target, name));

                    _Cache[name] = null;
                    return null;
                }

                // An instance method's delegate is bound to Target; a static one takes no target.
                result = (method.IsStatic ? Delegate.CreateDelegate(typeof(T), method) : Delegate.CreateDelegate(typeof(T), Target, method)) as T;
                _Cache[name] = result;
            }

            return result;
        }
    }
}
