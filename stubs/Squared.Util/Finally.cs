// Stand-in for Squared.Util's Finally (runs an action when disposed).
using System;

namespace Squared.Util {
    public class Finally : IDisposable {
        Action _Action;

        public static Finally Do (Action action) {
            return new Finally { _Action = action };
        }

        // Runs the action once.
        public void Dispose () {
            var a = _Action;
            _Action = null;
            if (a != null)
                a();
        }
    }
}
