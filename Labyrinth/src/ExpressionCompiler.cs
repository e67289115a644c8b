/*
 * Turns expression text into IValueProxy trees that compute their values from game objects. The
 * string overload of CompileExpression passes the tokens from Parser to the token overload. That
 * overload first builds a flat list of values and operator objects, recursing for parentheses and
 * brace vectors. It then collapses the list by applying prefix, postfix, binary and ternary
 * patterns. Each reduction goes through FoldGeneric or FoldTyped, which give a constant proxy when
 * every input is constant and a proxy that recomputes on each read otherwise. Member access with
 * '.' binds to a concrete object at compile time and reuses getters cached in _FieldCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Util;
using Squared.Util.Expressions;

namespace Labyrinth {
    /// <summary>
    /// Holds the operator table, the name resolver and the per-object getter cache that all
    /// compiles made by one instance share.
    /// </summary>
    public class ExpressionCompiler {
        private NameResolver _NameResolver;
        private Parser _Parser = new Parser();
        /// <summary>
        /// Marker objects compared by reference to spot the pieces of a ternary during collapse;
        /// they are neither proxies nor operators, so no other collapse rule consumes them.
        /// </summary>
        private object _QuestionMark = new object();
        private object _Colon = new object();

        /// <summary>
        /// Two-level cache: object instance, then member name, then a proxy bound to that instance.
        /// </summary>
        private ObjectInfoCache _FieldCache = new ObjectInfoCache();

        /// <summary>
        /// Maps identifier words and operator symbols to constant proxies, operator delegates or
        /// the ternary markers; a word and its symbol alias share one instance.
        /// </summary>
        private Dictionary<string, object> _TokenMapping = new Dictionary<string, object>();

        public ExpressionCompiler (NameResolver nameResolver) {
            _NameResolver = nameResolver;
            _TokenMapping["true"] = new ConstantValueProxy<bool>(true);
            _TokenMapping["false"] = new ConstantValueProxy<bool>(false);
            _TokenMapping["null"] = new ConstantValueProxy<object>(null);

            // The lambdas short-circuit at evaluation time, so the right operand proxy is not read
            // when the left decides the result, though both sides are still compiled.
            _TokenMapping["or"] = _TokenMapping["|"] = new BinaryOperator<bool>((lhs, rhs) => lhs.AsBool() || rhs.AsBool());
            _TokenMapping["and"] = _TokenMapping["&"] = new BinaryOperator<bool>((lhs, rhs) => lhs.AsBool() && rhs.AsBool());
            _TokenMapping["xor"] = _TokenMapping["^"] = new BinaryOperator<bool>((lhs, rhs) => lhs.AsBool() ^ rhs.AsBool());
            _TokenMapping["not"] = _TokenMapping["!"] = new PrefixOperator<bool>((rhs) => !rhs.AsBool());
        
            // Ordering comparisons coerce both sides to float, while equality goes through
            // ValuesAreEqual so non-numeric values can also be compared.
            _TokenMapping["gt"] = _TokenMapping[">"] = new BinaryOperator<bool>((lhs, rhs) => lhs.AsFloat() > rhs.AsFloat());
            _TokenMapping["lt"] = _TokenMapping["<"] = new BinaryOperator<bool>((lhs, rhs) => lhs.AsFloat() < rhs.AsFloat());
            _TokenMapping["gteq"] = _TokenMapping[">="] = new BinaryOperator<bool>((lhs, rhs) => lhs.AsFloat() >= rhs.AsFloat());
            _TokenMapping["lteq"] = _TokenMapping["<="] = new BinaryOperator<bool>((lhs, rhs) => lhs.AsFloat() <= rhs.AsFloat());
            _TokenMapping["neq"] = _TokenMapping["!="] = new BinaryOperator<bool>((lhs, rhs) => !ValuesAreEqual(lhs, rhs));
            _TokenMapping["eq"] = _TokenMapping["="] = new BinaryOperator<bool>((lhs, rhs) => ValuesAreEqual(lhs, rhs));

            // Arithmetic always produces float, so division by zero follows float rules and yields
            // Infinity or NaN instead of throwing.
            _TokenMapping["+"] = new BinaryOperator<float>((lhs, rhs) => lhs.AsFloat() + rhs.AsFloat());
            _TokenMapping["-"] = new BinaryOperator<float>((lhs, rhs) => lhs.AsFloat() - rhs.AsFloat());
            _TokenMapping["*"] = new BinaryOperator<float>((lhs, rhs) => lhs.AsFloat() * rhs.AsFloat());
            _TokenMapping["/"] = new BinaryOperator<float>((lhs, rhs) => lhs.AsFloat() / rhs.AsFloat());
            _TokenMapping["%"] = new BinaryOperator<float>((lhs, rhs) => lhs.AsFloat() % rhs.AsFloat());
            // The right operand must be a Vector2 whose X and Y are the bounds, e.g. "x clamp {0,
            // 1}".
            _TokenMapping["clamp"] = new BinaryOperator<float>((lhs, rhs) => {
                var r = rhs.As<Vector2>();
                return MathHelper.Clamp(lhs.AsFloat(), r.X, r.Y);
            });
            // Takes the bounds from a Vector2 operand the same way as clamp and passes them to the
            // Wrap extension.
            _TokenMapping["wrap"] = new BinaryOperator<float>((lhs, rhs) => {
                var r = rhs.As<Vector2>();
                return lhs.AsFloat().Wrap(r.X, r.Y);
            });
            var tfloat = typeof(float);
            var tv2 = typeof(Vector2);
            var tv3 = typeof(Vector3);
            var tv4 = typeof(Vector4);
            // The runtime type of the right operand picks the form. A float is a period and gives
            // a 0..1 sawtooth, e.g. 7 @ 2 gives (7 % 2) / 2 = 0.5. A Vector2 passes straight to
            // Pulse. A Vector3 (period, low, high) first maps the phase into the range, e.g. 3 @
            // {2, 10, 20} gives 1 / 2 * 10 + 10 = 15, then calls Pulse(10, 20). A Vector4 adds a
            // leading offset that is subtracted before wrapping into [0, period].
            _TokenMapping["pulse"] = _TokenMapping["@"] = new BinaryOperator<float>(
                (lhs, rhs) => {
                    // The type test runs on every evaluation, so a right operand whose value type
                    // changes can switch branches between reads.
                    if (rhs.GetValueType() == tfloat) {
                        var period = rhs.AsFloat();
                        return (lhs.AsFloat() % period) / period;
                    } else if (rhs.GetValueType() == tv2) {
                        var r = rhs.As<Vector2>();
                        return lhs.AsFloat().Pulse(r.X, r.Y);
                    } else if (rhs.GetValueType() == tv3) {
                        var r = rhs.As<Vector3>();
                        var l = lhs.AsFloat();
                        l = (l % r.X) / r.X * (r.Z - r.Y) + r.Y;
                        return l.Pulse(r.Y, r.Z);
                    } else if (rhs.GetValueType() == tv4) {
                        var r = rhs.As<Vector4>();
                        var l = (lhs.AsFloat() - r.X).Wrap(0f, r.Y);
                        l = (l % r.Y) / r.Y * (r.W - r.Z) + r.Z;
                        return l.Pulse(r.Z, r.W);
                    } else {
                        throw new Exception("Wrong number of arguments for pulse operator");
                    }
                }
            );

            // Floats use a 0.5 threshold (0.49 is false, 0.5 is true) and ints test non-zero; any
            // other type throws when the expression is evaluated, not when it is compiled.
            _TokenMapping["bool"] = new PrefixOperator<bool>((rhs) => {
                var value = rhs.GetValue();
                if (value is bool) {
                    return (bool)value;
                } else if (value is float) {
                    return (float)value >= 0.5f;
                } else if (value is int) {
                    return (int)value != 0;
                } else {
                    throw new Exception("Unsupported operand type for bool operator");
                }
            });

            // These entries let MakeOperator and MakeIdentifier return the markers unchanged, so
            // the collapse pass can find them by identity.
            _TokenMapping["?"] = _QuestionMark;
            _TokenMapping[":"] = _Colon;
        }

        /// <summary>
        /// Null proxies compare by reference. Otherwise the first type that appears on either side
        /// picks the comparison, in the order float, int, bool. Because numeric literals are always
        /// floats, "x = 1" with an int x compares the two as floats. Other values, such as vectors
        /// or strings, fall back to Object.Equals on the raw values.
        /// </summary>
        private static bool ValuesAreEqual (IValueProxy lhs, IValueProxy rhs) {
            bool result = false;
            if (lhs == null || rhs == null) {
                // assert reference equality
                result = (lhs == rhs);
            } else {
                var ltype = lhs.GetValueType();
                var rtype = rhs.GetValueType();

                if (ltype == typeof(float) || rtype == typeof(float))
                    return lhs.AsFloat() == rhs.AsFloat();

                if (ltype == typeof(int) || rtype == typeof(int))
                    return lhs.AsInt() == rhs.AsInt();

                if (ltype == typeof(bool) || rtype == typeof(bool))
                    return lhs.AsBool() == rhs.AsBool();

                return Object.Equals(lhs.GetValue(), rhs.GetValue());
            }

            return result;
        }

        /// <summary>
        /// A null expression yields a constant null proxy. The top level uses ParenSentinel, so an
        /// unmatched ")" ends the compile and any tokens after it are ignored.
        /// </summary>
        public IValueProxy CompileExpression (string expression) {
            if (expression == null)
                return new ConstantValueProxy<object>(null);

            var tokens = _Parser.Parse(expression);
            using (var enumerator = tokens.GetEnumerator()) {
                return CompileExpression(enumerator, ParenSentinel);
            }
        }

        public IValueProxy MakeFloat (float value) {
            return new ConstantValueProxy<float>(value);
        }

        /// <summary>
        /// Integers are stored as floats, so every numeric constant is a float.
        /// </summary>
        public IValueProxy MakeInteger (int value) {
            return MakeFloat(value);
        }

        /// <summary>
        /// Table entries take precedence, so words such as "and", "true" or "pulse" can never reach
        /// the resolver. A resolver result that is not a proxy is wrapped as a constant. That
        /// constant holds the value as it was at compile time, including null.
        /// </summary>
        public object MakeIdentifier (string identifier) {
            object result = null;

            if (_TokenMapping.ContainsKey(identifier)) {
                result = _TokenMapping[identifier];
                return result;
            }

            result = _NameResolver(identifier);
            if (result is IValueProxy)
                return result;
            else
                return new ConstantValueProxy<object>(result);
        }

        delegate T PropertyGetter<T> ();

        /// <summary>
        /// Called through reflection from MakePropertyGetter because T is known only at run time; a
        /// null delegate yields null.
        /// </summary>
        static IValueProxy<T> WrapPropertyGetter<T> (Func<T> fn) {
            if (fn == null)
                return null;

            return new TypedValueProxy<T>(fn);
        }

        /// <summary>
        /// Builds a Func&lt;PropertyType&gt; bound to obj from the public getter, then closes
        /// WrapPropertyGetter over the property type to get a typed proxy. The proxy calls the
        /// getter on every read. Unlike MakeFieldGetter, obj is used as given and is not unwrapped.
        /// </summary>
        public static IValueProxy MakePropertyGetter (object obj, PropertyInfo property) {
            var genericType = typeof(Func<>);
            var concreteType = genericType.MakeGenericType(new Type[] { property.PropertyType });
            var propertyGetter = Delegate.CreateDelegate(concreteType, obj, property.GetGetMethod());
            
            var fn = typeof(ExpressionCompiler).GetMethod("WrapPropertyGetter", BindingFlags.NonPublic | BindingFlags.Static);
            var concreteFn = fn.MakeGenericMethod(property.PropertyType);
            var result = (IValueProxy)concreteFn.Invoke(null, new object[] { propertyGetter });

            return result;
        }

        /// <summary>
        /// Each read unwraps obj through any nested proxies and then reads the field by reflection.
        /// The result is untyped, so callers convert it with As&lt;T&gt;.
        /// </summary>
        static IValueProxy MakeFieldGetter (object obj, FieldInfo field) {
            var fn = new Func<object>(() => {
                object target = obj;
                while (target is IValueProxy)
                    target = ((IValueProxy)target).GetValue();

                return field.GetValue(target);
            });

            return new ValueProxy(fn);
        }

        /// <summary>
        /// obj must be a concrete, non-null object. The inner cache for obj is created before the
        /// lookup, so it exists even when the lookup throws. A public field with the name wins over
        /// a property. Only a successfully built proxy is stored.
        /// </summary>
        internal IValueProxy GetField (object obj, string fieldName) {
            ObjectFieldCache fieldCache;
            IValueProxy cachedProxy;
            if (_FieldCache.TryGetValue(obj, out fieldCache)) {
                if (fieldCache.TryGetValue(fieldName, out cachedProxy))
                    return cachedProxy;
            } else {
                fieldCache = new ObjectFieldCache();
                _FieldCache[obj] = fieldCache;
            }

            Type objType = obj.GetType();
            FieldInfo fInfo = objType.GetField(fieldName);
            if (fInfo != null) {
                cachedProxy = MakeFieldGetter(obj, fInfo);
            } else {
                PropertyInfo pInfo = objType.GetProperty(fieldName);
                if (pInfo != null) {
                    cachedProxy = MakePropertyGetter(obj, pInfo);
                } else {
                    throw new Exception(String.Format("Object '{0}' has no property/field named '{1}'.", obj, fieldName));
                }
            }

            fieldCache[fieldName] = cachedProxy;
            return cachedProxy;
        }

        /// <summary>
        /// The left side is evaluated now, not at each read, so the field proxy stays bound to the
        /// object the left side held during compilation.
        /// </summary>
        public IValueProxy MakeField (IValueProxy lhs, string fieldName) {
            object obj = lhs;
            while (obj is IValueProxy)
                obj = ((IValueProxy)obj).GetValue();

            return GetField(obj, fieldName);
        }

        /// <summary>
        /// Unknown symbols raise KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public object MakeOperator (string token) {
            return _TokenMapping[token];
        }

        /// <summary>
        /// These closures capture the operator and its operands as a Func&lt;T&gt; so
        /// FoldTyped&lt;T&gt; can treat every operator kind alike.
        /// </summary>
        internal static Func<T> GetPrefixInvoker<T> (PrefixOperator<T> op, IValueProxy arg) {
            return () => op(arg);
        }

        internal static Func<T> GetPostfixInvoker<T> (PostfixOperator<T> op, IValueProxy arg) {
            return () => op(arg);
        }

        internal static Func<T> GetBinaryInvoker<T> (BinaryOperator<T> op, IValueProxy lhs, IValueProxy rhs) {
            return () => op(lhs, rhs);
        }

        /// <summary>
        /// Finds a non-public static method of this class by name and closes it over the given type
        /// argument.
        /// </summary>
        internal static MethodInfo BindGenericMethod (string methodName, Type genericType) {
            var m = typeof(ExpressionCompiler).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static);
            return m.MakeGenericMethod(genericType);
        }

        /// <summary>
        /// T is the operator's own type argument, e.g. bool for BinaryOperator&lt;bool&gt;. The
        /// matching invoker is built and folded through FoldTyped&lt;T&gt;, so the result keeps the
        /// operator's value type.
        /// </summary>
        internal static IValueProxy FoldGeneric (object op, params IValueProxy[] subexpressions) {
            var t = op.GetType().GetGenericArguments()[0];
            object invoker = null;
            
            if (IsBinaryOperator(op)) 
                invoker = BindGenericMethod("GetBinaryInvoker", t).Invoke(null, new object[] { op, subexpressions[0], subexpressions[1] });
            else if (IsPrefixOperator(op))
                invoker = BindGenericMethod("GetPrefixInvoker", t).Invoke(null, new object[] { op, subexpressions[0] });
            else if (IsPostfixOperator(op))
                invoker = BindGenericMethod("GetPostfixInvoker", t).Invoke(null, new object[] { op, subexpressions[0] });
             
            var m = BindGenericMethod("FoldTyped", t);
            var result = m.Invoke(null, new object[] { invoker, subexpressions });

            return (IValueProxy)result;
        }

        internal static IValueProxy ApplyPrefix (object prefix, object value) {
            var subexpression = (IValueProxy)value;

            return FoldGeneric(prefix, subexpression);
        }

        internal static IValueProxy ApplyPostfix (object value, object postfix) {
            var subexpression = (IValueProxy)value;

            return FoldGeneric(postfix, subexpression);
        }

        internal static IValueProxy ApplyBinary (object lhs, object binary, object rhs) {
            var s1 = (IValueProxy)lhs;
            var s2 = (IValueProxy)rhs;

            return FoldGeneric(binary, s1, s2);
        }

        /// <summary>
        /// The result is always a float, and each branch is coerced with AsFloat. Only the chosen
        /// branch is read on each evaluation. The result is folded to a constant only when all
        /// three inputs are constant.
        /// </summary>
        internal static IValueProxy<float> MakeTernary (object cond, object trueV, object falseV) {
            var s1 = (IValueProxy)cond;
            var s2 = (IValueProxy)trueV;
            var s3 = (IValueProxy)falseV;

            return FoldTyped(
                () => (s1.AsBool() ? s2.AsFloat() : s3.AsFloat()),
                new IValueProxy[] { s1, s2, s3 }
            );
        }

        /// <summary>
        /// Two to four elements give a Vector2, Vector3 or Vector4; any other count throws, e.g.
        /// "{1}" or "{}".
        /// </summary>
        internal static object MakeVector (IValueProxy[] elements) {
            if (elements.Length == 2) {
                return FoldTyped(() => new Vector2(elements[0].AsFloat(), elements[1].AsFloat()), elements);
            } else if (elements.Length == 3) {
                return FoldTyped(() => new Vector3(elements[0].AsFloat(), elements[1].AsFloat(), elements[2].AsFloat()), elements);
            } else if (elements.Length == 4) {
                return FoldTyped(() => new Vector4(elements[0].AsFloat(), elements[1].AsFloat(), elements[2].AsFloat(), elements[3].AsFloat()), elements);
            } else {
                throw new Exception(String.Format("Parse error: Got {0} vector element(s), expected 2-4.", elements.Length));
            }
        }

        /// <summary>
        /// An empty or all-constant input list is evaluated once, here, and stored as a constant. A
        /// single non-constant input keeps the expression live.
        /// </summary>
        internal static IValueProxy Fold (Func<object> expression, params IValueProxy[] subexpressions) {
            for (int i = 0; i < subexpressions.Length; i++) {
                if (subexpressions[i].IsConstant() == false)
                    return new ValueProxy(expression);
            }

            return new ConstantValueProxy<object>(expression());
        }

        /// <summary>
        /// Typed form of Fold, e.g. "2 + 3" becomes a constant 5 while "x + 3" with a live x
        /// becomes a TypedValueProxy that recomputes on each read.
        /// </summary>
        internal static IValueProxy<T> FoldTyped<T> (Func<T> expression, IValueProxy[] subexpressions) {
            for (int i = 0; i < subexpressions.Length; i++) {
                if (subexpressions[i].IsConstant() == false)
                    return new TypedValueProxy<T>(expression);
            }

            return new ConstantValueProxy<T>(expression());
        }

        internal static bool ParenSentinel (Token t) {
            return (t.Text == ")");
        }

        internal static bool IsPrefixOperator (object obj) {
            return IsOfGenericType(typeof(PrefixOperator<>), obj);
        }

        internal static bool IsPostfixOperator (object obj) {
            return IsOfGenericType(typeof(PostfixOperator<>), obj);
        }

        internal static bool IsBinaryOperator (object obj) {
            return IsOfGenericType(typeof(BinaryOperator<>), obj);
        }

        /// <summary>
        /// Matches only when the object's generic type definition is exactly genericType, e.g.
        /// BinaryOperator&lt;float&gt; against BinaryOperator&lt;&gt;; null or non-generic objects
        /// give false.
        /// </summary>
        internal static bool IsOfGenericType (Type genericType, object obj) {
            if (obj == null)
                return false;

            var objType = obj.GetType();
            if (!objType.IsGenericType)
                return false;

            if (objType.GetGenericTypeDefinition() == genericType)
                return true;

            return false;
        }

        /// <summary>
        /// The sentinel token is consumed but not pushed, so callers continue after it. The method
        /// returns null when nothing was collected before the sentinel or the end of input.
        /// </summary>
        public IValueProxy CompileExpression (IEnumerator<Token> tokens, Func<Token, bool> sentinel) {
            var stack = new List<object>();
            
            while (tokens.MoveNext()) {
                var item = tokens.Current;

                if (sentinel(item))
                    break;

                if (item.Type == TokenType.Parenthesis) {
                    if (item.Text == "(") {
                        // The nested call consumes tokens up to and including the matching ")", so
                        // the group enters this list as one value.
                        var sub = CompileExpression(tokens, ParenSentinel);
                        stack.Add(sub);
                    } else if (item.Text == "{") {
                        // Parse vector
                        var elements = new List<IValueProxy>();
                        // On entry Current is "{". Each element call stops on "," or "}" and
                        // leaves Current there, so the loop ends once "}" is reached. An empty
                        // element returns null and also ends the loop.
                        while (tokens.Current.Text != "}") {
                            var element = CompileExpression(tokens, (t) => (t.Text == ",") || (t.Text == "}"));
                            
                            if (element == null)
                                break;

                            elements.Add(element);
                        }

                        stack.Add(MakeVector(elements.ToArray()));
                    }
                } else if (item.Type == TokenType.Literal) {
                    try {
                        // Invariant culture makes "0.5" parse the same way in any locale.
                        float f = float.Parse(item.Text, System.Globalization.CultureInfo.InvariantCulture);
                        stack.Add(MakeFloat(f));
                    } catch (Exception exc) {
                        throw new Exception("Parse error: Number '" + item.Text + "' is invalid.", exc);
                    }
                } else if (item.Type == TokenType.Identifier) {
                    stack.Add(MakeIdentifier(item.Text));
                } else if (item.Type == TokenType.Operator) {
                    // Member access binds at once and replaces the last item with the field or
                    // property proxy, so "a.b.c" chains left to right.
                    if (item.Text == ".") {
                        if (!tokens.MoveNext() || tokens.Current.Type != TokenType.Identifier)
                            throw new Exception("Parse error: Expected an identifier after '.'.");

                        var lhs = stack[stack.Count - 1] as IValueProxy;
                        stack[stack.Count - 1] = MakeField(lhs, tokens.Current.Text);
                    } else {
                        stack.Add(MakeOperator(item.Text));
                    }
                }
            }

            // Each pass scans left to right, applies the first pattern that fits, then restarts.
            // There is no operator precedence: "1 + 2 * 3" reduces [1, +, 2, *, 3] to [3, *, 3]
            // and then to 9.
            while (stack.Count > 1) {
                var initialCount = stack.Count;
                for (int i = 0; i < stack.Count; i++) {
                    object prev = null;
                    object dispatch = stack[i];
                    object next = null;

                    if (i > 0)
                        prev = stack[i - 1];
                    if (i < (stack.Count - 1))
                        next = stack[i + 1];

                    // A prefix operator is applied when the scan reaches its operand, so "not a
                    // and b" becomes (not a) and b.
                    if (IsPrefixOperator(prev) && (dispatch is IValueProxy)) {
                        stack.RemoveRange(i - 1, 2);
                        stack.Insert(i - 1, ApplyPrefix(prev, dispatch));
                        break;
                    } else if ((dispatch is IValueProxy) && IsPostfixOperator(next)) {
                        stack.RemoveRange(i, 2);
                        stack.Insert(i, ApplyPostfix(dispatch, next));
                        break;
                    } else if (IsBinaryOperator(dispatch) && (prev is IValueProxy) && (next is IValueProxy)) {
                        stack.RemoveRange(i - 1, 3);
                        stack.Insert(i - 1, ApplyBinary(prev, dispatch, next));
                        break;
                    } else if ((dispatch == _QuestionMark) && (prev is IValueProxy) && (next is IValueProxy) && 
                        (i < (stack.Count - 3)) && (stack[i + 2] == _Colon) && (stack[i + 3] is IValueProxy)
                    ) {
                        // Ternary

                        dispatch = next;
                        // dispatch and next are reused to hold the true and false values.
                        next = stack[i + 3];

                        stack.RemoveRange(i - 1, 5);
                        stack.Insert(i - 1, MakeTernary(prev, dispatch, next));
                        break;
                    }
                }

                // A pass that changes nothing means the remaining items cannot combine, e.g. "1
                // 2"; throwing here prevents an endless loop.
                if (initialCount == stack.Count)
                    throw new Exception("Completed a collapse pass without finding anything to collapse");
            }

            // The null result for an empty list is what ends the vector loop. A lone leftover
            // operator such as "+" throws.
            if (stack.Count == 0)
                return null;
            else if (stack[0] is IValueProxy)
                return (IValueProxy)stack[0];
            else
                throw new Exception("Expression did not collapse to a value");
        }
    }
}
