using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Input;
using XnaKeys = Microsoft.Xna.Framework.Input.Keys;

namespace Labyrinth.Framework {
    /// <summary>
    /// A keyboard state that reads letter keys by their place on a US keyboard, so WASD and the
    /// other letter bindings keep their positions on AZERTY and QWERTZ layouts. Pass literal =
    /// true to read a key as it is, without the layout mapping.
    /// </summary>
    public struct LocalizedKeyboardState {
        private static readonly Dictionary<XnaKeys, XnaKeys> LayoutMap = CreateLayoutMap();

        public readonly KeyboardState State;

        public LocalizedKeyboardState (KeyboardState state) {
            State = state;
        }

        public bool IsKeyDown (XnaKeys key) {
            return IsKeyDown(key, false);
        }

        public bool IsKeyDown (XnaKeys key, bool literal) {
            XnaKeys mapped;
            if (!literal && LayoutMap.TryGetValue(key, out mapped))
                key = mapped;

            return State.IsKeyDown(key);
        }

        private static Dictionary<XnaKeys, XnaKeys> CreateLayoutMap () {
            var result = new Dictionary<XnaKeys, XnaKeys>();
            var culture = InputLanguage.CurrentInputLanguage.Culture;
            var name = culture.Name;
            var language = culture.TwoLetterISOLanguageName;

            if ((name == "fr-FR") || (name == "fr-BE") || (name == "nl-BE")) {
                // AZERTY: A and Q, W and Z trade places.
                result[XnaKeys.A] = XnaKeys.Q;
                result[XnaKeys.Q] = XnaKeys.A;
                result[XnaKeys.W] = XnaKeys.Z;
                result[XnaKeys.Z] = XnaKeys.W;
            } else if ((name == "fr-CH") || (Array.IndexOf(new[] { "de", "cs", "sk", "hu", "sl", "hr" }, language) >= 0)) {
                // QWERTZ: Y and Z trade places.
                result[XnaKeys.Y] = XnaKeys.Z;
                result[XnaKeys.Z] = XnaKeys.Y;
            }

            return result;
        }
    }
}
