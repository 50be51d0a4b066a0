/*
 * Wraps one Android GATT descriptor together with the characteristic wrapper that owns it; UUID
 * converts the Android UUID into a Guid by parsing its string form.
 */
using Android.Bluetooth;
using System;

namespace BLE.Droid
{
    class BLEDroidDescriptor : IBLEDescriptor
    {
        BLEDroidCharacteristics owner;
        internal BluetoothGattDescriptor descriptor;

        internal BLEDroidDescriptor(BLEDroidCharacteristics owner, BluetoothGattDescriptor descriptor)
        {
            this.owner = owner;
            this.descriptor = descriptor;
        }

        public IBLECharacteristics Characteristic { get { return owner; } }
        public Guid UUID
        {
            get
            {
                return Guid.Parse(descriptor.Uuid.ToString());
            }
        }
    }
}
