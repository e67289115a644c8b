// Stand-in for XNA 3.1's PowerStatus (Microsoft.Xna.Framework): reads Linux's /sys/class/power_supply; no battery found means NoSystemBattery.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Xna.Framework {
    [Flags]
    public enum BatteryChargeStatus { High = 1, Low = 2, Critical = 4, Charging = 8, NoSystemBattery = 128, Unknown = 255 }

    public enum PowerLineStatus { Offline = 0, Online = 1, Unknown = 255 }

    // SupplyPath is the folder of power supplies read on each query; tests may point it at a folder of their own.
    public static class PowerStatus {
        public static string SupplyPath = "/sys/class/power_supply";

#pragma warning disable 67
        /// <summary>
        /// Never raised here, whereas XNA raises it when the power state changes.
        /// </summary>
        public static event EventHandler PowerStateChanged;
#pragma warning restore 67

        private static string Read (string supply, string name) {
            var path = Path.Combine(supply, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        private static string[] Supplies (string type) {
            if (!Directory.Exists(SupplyPath))
                return new string[0];
            return Directory.GetDirectories(SupplyPath).Where((d) => Read(d, "type") == type).ToArray();
        }

        public static float? BatteryLifePercent {
            get {
                var battery = Supplies("Battery").FirstOrDefault();
                int capacity;
                if ((battery == null) || !int.TryParse(Read(battery, "capacity"), out capacity))
                    return null;
                return capacity;
            }
        }

        public static TimeSpan? BatteryFullLifetime {
            get { return null; }
        }

        public static TimeSpan? BatteryLifeRemaining {
            get { return null; }
        }

        public static BatteryChargeStatus BatteryChargeStatus {
            get {
                var battery = Supplies("Battery").FirstOrDefault();
                if (battery == null)
                    return BatteryChargeStatus.NoSystemBattery;
                var percent = BatteryLifePercent;
                if (!percent.HasValue)
                    return BatteryChargeStatus.Unknown;
                var result = (percent > 66) ? BatteryChargeStatus.High : (percent < 33) ? BatteryChargeStatus.Low : 0;
                if (percent < 5)
                    result |= BatteryChargeStatus.Critical;
                if (Read(battery, "status") == "Charging")
                    result |= BatteryChargeStatus.Charging;
                return result;
            }
        }

        public static PowerLineStatus PowerLineStatus {
            get {
                var mains = Supplies("Mains");
                if (mains.Length > 0)
                    return mains.Any((m) => Read(m, "online") == "1") ? PowerLineStatus.Online : PowerLineStatus.Offline;
                var battery = Supplies("Battery").FirstOrDefault();
                if ((battery != null) && (Read(battery, "status") == "Discharging"))
                    return PowerLineStatus.Offline;
                return PowerLineStatus.Unknown;
            }
        }
    }
}
