/*
 * Draws a translucent panel listing each profiling token with a bar for its share of the frame
 * time. The constructor makes one entry per token, sorted by name, and each entry keeps its
 * original Index to find the matching token in a snapshot. SetCurrentSnapshot supplies the data.
 * Each visible Draw advances a shared ring position, writes each drawn token's fraction and call
 * count into that slot, then renders averages and peaks over the last HistoryLength frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Labyrinth.Framework;
using Labyrinth.Render;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;

namespace Labyrinth
{
    public class ProfilerOverlay {
        /// <summary>
        /// Its history arrays are references, so copies of the struct, such as the foreach variable
        /// in Draw, still write into the same storage.
        /// </summary>
        public struct TokenEntry {
            public readonly string Name;
            public readonly int Index;
            public float[] ElapsedHistory;
            public int[] CallHistory;

            public TokenEntry (string name, int index, int historyLength) {
                Name = name;
                Index = index;
                ElapsedHistory = new float[historyLength];
                CallHistory = new int[historyLength];
            }

            public float MaxElapsed {
                get {
                    float result = 0;
                    for (int i = 0; i < ElapsedHistory.Length; i++)
                        result = Math.Max(result, ElapsedHistory[i]);
                    return result;
                }
            }

            /// <summary>
            /// Divides by the full history length, so slots not yet filled count as zero: after
            /// three frames at 0.3 the average is 0.9 / 30 = 0.03.
            /// </summary>
            public float AverageElapsed {
                get {
                    float result = 0;
                    for (int i = 0; i < ElapsedHistory.Length; i++)
                        result += ElapsedHistory[i];
                    return result / ElapsedHistory.Length;
                }
            }

            /// <summary>
            /// Sums as an int and casts before dividing, so the average keeps its fraction.
            /// </summary>
            public float AverageCalls {
                get {
                    int result = 0;
                    for (int i = 0; i < CallHistory.Length; i++)
                        result += CallHistory[i];
                    return (float)result / CallHistory.Length;
                }
            }
        }

        public struct TokenEntryComparer : IComparer<TokenEntry> {
            public int Compare (TokenEntry x, TokenEntry y) {
                return x.Name.CompareTo(y.Name);
            }
        }

        public const int HistoryLength = 30;
        public const float TextScale = 0.6f;

        public readonly Game Game;

        public int Layer = 550;

        protected bool              _Visible;
        protected ProfileSnapshot   _Snapshot;
        protected TokenEntry[]      _Entries;
        protected int               _HistoryIndex;

        public ProfilerOverlay (Game game) {
            Game = game;
            _Entries = new TokenEntry[Game.Tokens.Tokens.Count];
            for (var i = 0; i < _Entries.Length; i++)
                _Entries[i] = new TokenEntry(Game.Tokens.Tokens[i].Name, i, HistoryLength);

            // Sorting changes only display order; Draw uses Index to fetch each entry's token from
            // the snapshot.
            Array.Sort(_Entries, default(TokenEntryComparer));
        }

        public void Show () {
            _Visible = true;
        }

        public void Hide () {
            _Visible = false;
        }

        public void SetCurrentSnapshot (ProfileSnapshot snapshot) {
            _Snapshot = snapshot;
        }

        public void Draw (Frame frame) {
            if (!_Visible)
                return;

            if (_Snapshot == null)
                return;

            // Advances only on frames drawn while visible with a snapshot, so the history covers
            // the last 30 such frames, not a span of wall time.
            _HistoryIndex = (_HistoryIndex + 1) % HistoryLength;

            // Panel width is 30% of the viewport less a 16-pixel margin on each side; height uses
            // TextScale as its factor.
            var size = new Vector2((Game.ViewportWidth - 32) * 0.3f, (Game.ViewportHeight - 32) * TextScale);
            var topLeft = new Vector2(16, 16);
            var bounds = new Bounds(topLeft, topLeft + size);

            // Background, bars and text go on Layer, Layer + 1 and Layer + 2 respectively.
            using (var pb = Game.BeginPrimitiveBatch(false, Layer, BlendModes.Alpha)) {
                Primitives.FilledBorderedBox(
                    pb, bounds.TopLeft, bounds.BottomRight, 
                    new Color(0, 0, 0, 160), new Color(0, 0, 0, 0), 8
                );
            }

            using (var pb = Game.BeginPrimitiveBatch(false, Layer + 1, BlendModes.Alpha))
            using (var sb = Game.BeginStringBatch(Layer + 2)) {
                var offset = bounds.TopLeft;
                sb.SetScissorBounds(bounds);

                var totalElapsed = (float)TimeSpan.FromTicks(_Snapshot.ElapsedTicks).TotalSeconds;
                var totalColor1 = new Color(1, 1, 1, 0.4f);
                var totalColor2 = new Color(1, 1, 1, 0.75f);
                foreach (var entry in _Entries) {
                    var token = _Snapshot.Tokens[entry.Index];
                    var tokenTime = (float)TimeSpan.FromTicks(token.ElapsedTicks).TotalSeconds;
                    // Share of the whole snapshot's elapsed time, e.g. 4 ms of a 16 ms snapshot
                    // gives 0.25.
                    var tokenFraction = tokenTime / totalElapsed;

                    entry.ElapsedHistory[_HistoryIndex] = tokenFraction;
                    entry.CallHistory[_HistoryIndex] = token.Calls;

                    var call = new StringDrawCall(
                        token.ProfileToken.Name, offset + Vector2.One, Color.Black, TextScale
                    );
                    var msize = sb.Measure(ref call);

                    // Once rows pass the panel's bottom the loop stops, and the entries after this
                    // one get no history written for this frame.
                    if (offset.Y > bounds.BottomRight.Y)
                        break;

                    sb.Add(ref call);

                    // The black copy drawn one pixel down and right acts as a shadow behind the
                    // white text.
                    call.Color = Color.White;
                    call.Position -= Vector2.One;
                    sb.Add(ref call);

                    // Bar length is the average share across the history, and the white line marks
                    // the largest share recorded in it.
                    var frac = entry.AverageElapsed;
                    var color = Color.Lerp(totalColor1, totalColor2, frac);

                    Primitives.GradientFilledQuad(
                        pb, offset,
                        offset + new Vector2(size.X * frac, msize.Y),
                        totalColor1, color, totalColor1, color
                    );

                    var peakX = offset.X + (size.X * entry.MaxElapsed);
                    Primitives.Line(
                        pb,
                        new Vector2(peakX, offset.Y),
                        new Vector2(peakX, offset.Y + msize.Y),
                        Color.White
                    );

                    offset.Y += msize.Y;
                }
            }
        }

        public bool Visible {
            get {
                return _Visible;
            } set {
                // Calls Show or Hide only when the value changes.
                if (value != _Visible) {
                    if (value)
                        Show();
                    else
                        Hide();
                }
            }
        }
    }
}
