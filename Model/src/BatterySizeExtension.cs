using ReSound.XPlatform.BleIdentifier;

namespace Model {
    /// <summary>
    /// Extension on BatterySize
    /// </summary>
    public static class BatterySizeExtension {
        /// <summary>
        /// Returns true if @batterySize is <code>BatterySize.Rechargeable</code>
        /// </summary>
        /// <returns><c>true</c>, if rechargeable battery was ised, <c>false</c> otherwise.</returns>
        public static bool IsRechargeableBattery(this BatterySize batterySize) {
            // Only Rechargeable gives true. Every other size, and any undefined enum value, gives
            // false.
            var value = false;
            switch (batterySize) {
                case BatterySize.Rechargeable:
                    value = true;
                    break;
            }
            return value;
        }
    }
}
