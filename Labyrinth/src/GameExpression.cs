/*
 * Holds expression text that is serialized to and from XML as plain element text, and compiles it
 * lazily. Evaluate compiles with the game's ExpressionCompiler on first use or when the text
 * differs from the compiled copy, and keeps the result in _Compiled. Every path that sets the text
 * through Expression, the constructor or CoerceFrom resets _Compiled so stale proxies are not
 * used.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Util;
using Squared.Util.Event;
using Squared.Util.Expressions;

namespace Labyrinth {
    [TreatAs(typeof(System.String))]
    public class GameExpression<T> : IXmlSerializable, IGameExpression, ICoercable<string> {
        private string _Expression;

        [XmlIgnore]
        private Compiled _Compiled = default(Compiled);

        public GameExpression () {
            _Expression = null;
        }

        public GameExpression (string expression) {
            _Expression = expression;
            _Compiled = default(Compiled);
        }

        public void Compile (ExpressionCompiler compiler) {
            var compiled = default(Compiled);
            compiled.Compiler = compiler;
            compiled.Expression = Expression;
            compiled.ValueProxy = compiler.CompileExpression(Expression);
            _Compiled = compiled;
        }

        /// <summary>
        /// A null or empty expression returns default(T) without compiling. A proxy already typed
        /// as T is read directly. Otherwise the value is converted with As&lt;T&gt;, e.g. an
        /// arithmetic expression compiles to a float-typed proxy, so GameExpression&lt;float&gt;
        /// takes the direct path.
        /// </summary>
        public T Evaluate (Game game) {
            if ((Expression == null) || (Expression.Length == 0))
                return default(T);

            // The check looks only at the proxy and the stored text; the compiler kept in Compiled
            // is not compared.
            if ((_Compiled.ValueProxy == null) || (_Compiled.Expression != _Expression))
                Compile(game.ExpressionCompiler);

            var vp = _Compiled.ValueProxy;
            IValueProxy<T> ovp = vp as IValueProxy<T>;
            if (ovp != null)
                return ovp.GetValue();
            else
                return vp.As<T>();
        }

        public override string ToString () {
            return _Expression;
        }

        XmlSchema IXmlSerializable.GetSchema () {
            return null;
        }

        void IXmlSerializable.ReadXml (System.Xml.XmlReader reader) {
            Expression = reader.ReadElementContentAsString();
        }

        void IXmlSerializable.WriteXml (System.Xml.XmlWriter writer) {
            writer.WriteString(Expression);
        }

        /// <summary>
        /// True exactly when Evaluate would compile and read a proxy instead of returning
        /// default(T).
        /// </summary>
        public bool Specified {
            get {
                return (_Expression != null) && (_Expression.Length > 0);
            }
        }

        public string Expression {
            get {
                return _Expression;
            }
            set {
                _Expression = value;
                _Compiled = default(Compiled);
            }
        }

        public void CoerceTo (out string output) {
            output = _Expression;
        }

        public void CoerceFrom (ref string input) {
            _Expression = input;
            _Compiled = default(Compiled);
        }

        /// <summary>
        /// A default instance, with a null ValueProxy, means "not compiled yet".
        /// </summary>
        private struct Compiled {
            public ExpressionCompiler Compiler;
            public IValueProxy ValueProxy;
            public string      Expression;
        }    
    }
}
