/*
 * Connects animation scripts to a target object. Names in expressions resolve to the target's
 * fields through the ExpressionCompiler. Compiled boolean expressions are cached by their source
 * text. Wrapper methods on the target are found by name through a MethodCache. Groups and
 * animations come from the target's sprite, and branches and triggers start enabled.
 */
namespace Labyrinth {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using LabyrinthModel;
    using Microsoft.Xna.Framework;
    using Squared.Game.Animation;
    using SR = System.Reflection;

    public class SpriteContext : ISpriteContext {
        public readonly ISpriteContextTarget Target;

        /// <summary>
        /// Caches target methods that take an IEnumerator&lt;AnimCmd&gt; and return one, looked up
        /// by name.
        /// </summary>
        internal MethodCache<Func<IEnumerator<AnimCmd>, IEnumerator<AnimCmd>>> _WrapperCache;

        /// <summary>
        /// Keyed by the exact expression text, so each distinct string is compiled once and reused.
        /// </summary>
        internal Dictionary<string, Func<bool>> _ExpressionCache = new Dictionary<string, Func<bool>>();
        internal readonly ExpressionCompiler _Compiler;

        public bool ThrowOnError = true;

        public SpriteContext (ISpriteContextTarget target) {
            _WrapperCache = new MethodCache<Func<IEnumerator<AnimCmd>, IEnumerator<AnimCmd>>>(target, new[] { typeof(IEnumerator<AnimCmd>) });
            _Compiler = new ExpressionCompiler(ResolveName);

            Target = target;
            EnableBranches = true;
            EnableTriggers = true;
        }

        protected object ResolveName (string name) {
            return _Compiler.GetField(Target, name);
        }

        public Func<bool> CompileExpression (string expression) {
            Func<bool> result = null;

            if (!_ExpressionCache.TryGetValue(expression, out result)) {
                result = _Compiler.CompileExpression(expression).AsBool;
                _ExpressionCache[expression] = result;
            }

            return result;
        }

        public Func<IEnumerator<AnimCmd>, IEnumerator<AnimCmd>> GetWrapper (string name) {
            // ThrowOnError is passed to the cache lookup to decide how an unknown name is handled.
            return _WrapperCache.Get(name, ThrowOnError);
        }

        public SpriteGroup GetGroup (string groupName) {
            return Target.Sprite.Groups[groupName];
        }

        public SpriteAnimation GetAnimation (string animationName) {
            return Target.Sprite.Animations[animationName];
        }

        public bool EnableBranches {
            get;
            set;
        }

        public bool EnableTriggers {
            get;
            set;
        }

        ISpriteContextTarget ISpriteContext.Target {
            get { return Target; }
        }
    }
}
