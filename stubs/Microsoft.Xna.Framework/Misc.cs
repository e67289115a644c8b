// Stand-in for XNA 3.1's Media and Net namespaces (Microsoft.Xna.Framework.Media, .Net): only what makes them exist.
namespace Microsoft.Xna.Framework.Media {
    public enum MediaState { Stopped, Playing, Paused }
}

namespace Microsoft.Xna.Framework.Net {
    public enum NetworkSessionType { Local, SystemLink, PlayerMatch, Ranked }
}
