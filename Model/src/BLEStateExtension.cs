namespace Model {
    /// <summary>
    /// Extension on <see cref="BLE.BLEDeviceState"/>
    /// </summary>
    public static class BLEStateExtension {
        /// <summary>
        /// Returns correct HIState representing the same <see cref="BLE.BLEDeviceState"/> as <paramref name="deviceState"/>.
        /// </summary>
        public static HearingInstrumentState HIState(this BLE.BLEDeviceState deviceState) {
            // Disconnected and Connected both map to Paired. A connected BLE link alone does not
            // count as HearingInstrumentState.Connected.
            switch (deviceState) {
            case BLE.BLEDeviceState.Disconnected:
            case BLE.BLEDeviceState.Connected:
                return HearingInstrumentState.Paired;
            case BLE.BLEDeviceState.Connecting:
                return HearingInstrumentState.Connecting;

            // Every other device state maps to NotUsed.
            default:
                return HearingInstrumentState.NotUsed;
            }
        }
    }
}
