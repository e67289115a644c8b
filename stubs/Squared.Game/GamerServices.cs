// Stand-in for Squared.Game's PerfHUDDeviceManager and Squared.Game.GamerServices (PluggableGuide, SafeGamerServicesComponent), handing on to XNA.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;

namespace Squared.Game {
    public class PerfHUDDeviceManager : GraphicsDeviceManager {
        public PerfHUDDeviceManager (Microsoft.Xna.Framework.Game game)
            : base(game) {
        }
    }
}

namespace Squared.Game.GamerServices {
    public static class PluggableGuide {
        public static bool IsVisible {
            get { return Guide.IsVisible; }
        }

        public static IAsyncResult BeginShowStorageDeviceSelector (PlayerIndex player, AsyncCallback callback, object state) {
            return Guide.BeginShowStorageDeviceSelector(player, callback, state);
        }

        public static StorageDevice EndShowStorageDeviceSelector (IAsyncResult result) {
            return Guide.EndShowStorageDeviceSelector(result);
        }
    }

    // The game's gamer services component; the stand-in XNA has no gamer services to start, so it does nothing itself.
    public class SafeGamerServicesComponent : GameComponent {
        public SafeGamerServicesComponent (Microsoft.Xna.Framework.Game game)
            : base(game) {
        }
    }
}
