using Android.Content;

namespace BLE.Droid
{
    /// <summary>
    /// Receives the adapter and bond broadcasts the manager registers for and passes them on to it.
    /// </summary>
    class BluetoothStateListener : BroadcastReceiver
    {
        private BLEDroidManager manager;

        internal BluetoothStateListener(BLEDroidManager manager)
        {
            this.manager = manager;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            manager.OnReceive(context, intent);
        }
    }
}
