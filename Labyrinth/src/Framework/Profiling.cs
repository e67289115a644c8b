/*
 * Measures time and call counts per frame for named tokens. A Profiler creates each token and
 * keeps it in a list. A Thunk records the tick count when Start is called and, when disposed, adds
 * the elapsed ticks and one call to its token's per-frame counters. Profiler.BeginFrame marks the
 * frame start and makes every token fold its per-frame counters into its totals and reset them.
 * TakeSnapshot copies the current per-frame counters, so it must run before the next BeginFrame or
 * those counts are lost. ProfileTokenSet uses reflection to create a token for each ProfileToken
 * field declared on it.
 */
using System;
using System.Collections.Generic;
using Squared.Util;
using System.Reflection;

namespace Labyrinth.Framework {
    public class ProfileToken {
        public readonly Profiler Profiler;
        public readonly string Name;
        public int TotalCalls;
        public long TotalElapsed;
        public int CallsThisFrame;
        public long ElapsedThisFrame;

        public ProfileToken (Profiler profiler, string name) {
            Profiler = profiler;
            Name = name;
        }

        /// <summary>
        /// After this call, TotalCalls and TotalElapsed cover every frame up to the one just ended.
        /// The new frame's counts stay outside the totals until the next BeginFrame.
        /// </summary>
        public void BeginFrame () {
            TotalCalls += CallsThisFrame;
            TotalElapsed += ElapsedThisFrame;
            CallsThisFrame = 0;
            ElapsedThisFrame = 0;
        }

        /// <summary>
        /// Nothing is recorded until the returned Thunk is disposed, so a using block around the
        /// measured work times exactly that block.
        /// </summary>
        public Thunk Start () {
            return new Thunk(this);
        }

        public struct Thunk : IDisposable {
            public readonly ProfileToken Token;
            public readonly long StartTime;

            public Thunk (ProfileToken token) {
                Token = token;
                StartTime = token.Profiler.TimeProvider.Ticks;
            }

            /// <summary>
            /// Example: with StartTime 1000 and Ticks now 1250, 250 is added to ElapsedThisFrame
            /// and CallsThisFrame goes up by one.
            /// </summary>
            public void Dispose () {
                long elapsed = Token.Profiler.TimeProvider.Ticks - StartTime;
                Token.ElapsedThisFrame += elapsed;
                Token.CallsThisFrame += 1;
            }
        }
    }

    public class ProfileTokenSet {
        public List<ProfileToken> Tokens = new List<ProfileToken>();

        public ProfileTokenSet (Profiler profiler) {
            // GetFields() without binding flags returns the public fields of the runtime type. A
            // subclass therefore declares public ProfileToken fields, and each field whose type is
            // exactly ProfileToken gets a token named after the field.
            var fields = this.GetType().GetFields();
            var tokenType = typeof(ProfileToken);

            foreach (var f in fields) {
                if (f.FieldType != tokenType)
                    continue;

                var token = profiler.CreateToken(f.Name);
                f.SetValue(this, token);
                Tokens.Add(token);
            }
        }
    }

    public class ProfileSnapshot {
        public struct Token {
            public readonly ProfileToken ProfileToken;
            public readonly long ElapsedTicks;
            public readonly int Calls;

            /// <summary>
            /// Copies the frame counters at the time of construction, so later calls to the token
            /// do not change the snapshot.
            /// </summary>
            public Token (ProfileToken token) {
                ProfileToken = token;
                ElapsedTicks = token.ElapsedThisFrame;
                Calls = token.CallsThisFrame;
            }
        }

        public readonly Profiler Profiler;
        public readonly Token[] Tokens;
        public readonly long ElapsedTicks;

        public ProfileSnapshot(Profiler profiler, Token[] tokens, long elapsedTicks) {
            Profiler = profiler;
            Tokens = tokens;
            ElapsedTicks = elapsedTicks;
        }
    }

    public class Profiler {
        public readonly ITimeProvider TimeProvider;

        protected long _FrameCount;
        protected long _LastFrameStart;
        protected List<ProfileToken> _Tokens = new List<ProfileToken>();

        public Profiler (ITimeProvider timeProvider) {
            TimeProvider = timeProvider;
        }

        /// <summary>
        /// Resets the frame clock before the tokens are cleared, so TakeSnapshot later measures
        /// from this point.
        /// </summary>
        public void BeginFrame () {
            _LastFrameStart = TimeProvider.Ticks;
            _FrameCount += 1;

            foreach (var token in _Tokens)
                token.BeginFrame();
        }

        /// <summary>
        /// The elapsed time runs from the last BeginFrame. Tokens appear in creation order.
        /// </summary>
        public ProfileSnapshot TakeSnapshot () {
            var elapsedTime = TimeProvider.Ticks - _LastFrameStart;
            var tokens = new ProfileSnapshot.Token[_Tokens.Count];

            for (int i = 0; i < _Tokens.Count; i++)
                tokens[i] = new ProfileSnapshot.Token(_Tokens[i]);

            return new ProfileSnapshot(this, tokens, elapsedTime);
        }

        public ProfileToken CreateToken (string name) {
            var result = new ProfileToken(this, name);
            _Tokens.Add(result);
            return result;
        }
    }
}
