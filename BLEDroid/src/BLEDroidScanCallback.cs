using Android.Bluetooth.LE;

namespace BLE.Droid
{
    /// <summary>
    /// Hands each LE scan result to the manager as a device, its RSSI and the raw advertisement.
    /// </summary>
    class BLEDroidScanCallback : ScanCallback
    {
        private BLEDroidManager manager;

        internal BLEDroidScanCallback(BLEDroidManager manager)
        {
            this.manager = manager;
        }

        public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
            manager.OnLeScan(result.Device, result.Rssi, result.ScanRecord?.GetBytes() ?? new byte[0]);
        }
    }
}
