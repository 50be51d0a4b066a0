// Stands in for Xamarin.Android's Android.Bluetooth and Android.Bluetooth.LE: a phone whose adapter
// is on (SetState changes it and broadcasts the change), whose LE scan finds nothing, which has no
// bonded or connected devices, and whose GATT connections never come up because no instrument is in
// range. As on Android, an autoConnect attempt stays pending silently; a direct one fails with
// status 133 (GATT_ERROR) and Disconnected through the callback.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Android.Bluetooth.LE;
using Android.OS;
using Java.Util;

namespace Android.Bluetooth
{
    public enum State { Off = 10, On = 12 }

    public enum Bond { None = 10, Bonding = 11, Bonded = 12 }

    public enum ProfileType { Gatt = 7 }

    public enum ProfileState { Disconnected = 0, Connecting = 1, Connected = 2, Disconnecting = 3 }

    public enum GattStatus { Success = 0, RequestNotSupported = 6 }

    [Flags]
    public enum GattProperty { Broadcast = 1, Read = 2, WriteNoResponse = 4, Write = 8, Notify = 16, Indicate = 32 }

    public enum GattWriteType { Default = 2 }

    public enum BluetoothTransports { Auto = 0, Le = 2 }

    public class BluetoothManager : Java.Lang.Object
    {
        internal BluetoothManager(Context context) { Adapter = new BluetoothAdapter(context); }

        public BluetoothAdapter Adapter { get; }

        public IList<BluetoothDevice> GetDevicesMatchingConnectionStates(ProfileType profile, int[] states) => new List<BluetoothDevice>();

        public ProfileState GetConnectionState(BluetoothDevice device, ProfileType profile) => ProfileState.Disconnected;
    }

    public class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ActionConnectionStateChanged = "android.bluetooth.adapter.action.CONNECTION_STATE_CHANGED";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";
        public const string ExtraPreviousState = "android.bluetooth.adapter.extra.PREVIOUS_STATE";

        readonly Context context;
        readonly BluetoothLeScanner scanner = new BluetoothLeScanner();

        internal BluetoothAdapter(Context context) { this.context = context; }

        public State State { get; private set; } = State.On;

        public bool IsEnabled => State == State.On;

        /// <summary>Null while the adapter is not on, as on Android.</summary>
        public BluetoothLeScanner BluetoothLeScanner => IsEnabled ? scanner : null;

        public BluetoothDevice GetRemoteDevice(string address) => new BluetoothDevice(address);

        /// <summary>
        /// The stand-in's switch (the user turning Bluetooth on or off): sets the state and broadcasts
        /// ActionStateChanged with ExtraState and ExtraPreviousState to the context's receivers.
        /// </summary>
        public void SetState(State state)
        {
            var previous = State;
            State = state;
            context.SendBroadcast(new Intent(ActionStateChanged).PutExtra(ExtraState, (int)state).PutExtra(ExtraPreviousState, (int)previous));
        }
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionBondStateChanged = "android.bluetooth.device.action.BOND_STATE_CHANGED";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        // Reached by the reflection path for API 21/22 as TRANSPORT_LE.
        internal const int TransportLe = (int)BluetoothTransports.Le;

        internal BluetoothDevice(string address) { Address = address; }

        public string Address { get; }

        /// <summary>Null: the name of a device never seen is unknown.</summary>
        public string Name => null;

        public Bond BondState => Bond.None;

        /// <summary>False: bonding cannot start with a device that is not in range.</summary>
        public bool CreateBond() => false;

        /// <summary>Null: no service UUIDs are cached for a device never seen.</summary>
        public ParcelUuid[] GetUuids() => null;

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback) =>
            ConnectGatt(context, autoConnect, callback, BluetoothTransports.Auto);

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport)
        {
            var gatt = new BluetoothGatt(this, callback);
            if (!autoConnect)
                gatt.FailDirectConnect();
            return gatt;
        }
    }

    public class BluetoothGatt : Java.Lang.Object
    {
        readonly BluetoothGattCallback callback;
        bool closed;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            this.callback = callback;
        }

        public BluetoothDevice Device { get; }

        public IList<BluetoothGattService> Services => new List<BluetoothGattService>();

        internal void FailDirectConnect() => Task.Run(() =>
        {
            if (!closed)
                callback.OnConnectionStateChange(this, (GattStatus)133, ProfileState.Disconnected);
        });

        /// <summary>Reconnects with autoConnect: pending until the device is in range, i.e. forever here.</summary>
        public bool Connect() => !closed;

        public void Disconnect() { }

        public void Close() => closed = true;

        // The operations below need a connection, which never comes up: they fail at once.
        public bool DiscoverServices() => false;
        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic) => false;
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic) => false;
        public bool WriteDescriptor(BluetoothGattDescriptor descriptor) => false;
        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable) => false;
        public bool ReadRemoteRssi() => false;
        public bool RequestMtu(int mtu) => false;

        /// <summary>Hidden on Android and reached by reflection as "refresh": drops the cached services.</summary>
        internal bool Refresh() => true;
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) { }
        public virtual void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) { }
        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) { }
        public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status) { }
        public virtual void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status) { }
        public virtual void OnReliableWriteCompleted(BluetoothGatt gatt, GattStatus status) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) { }
    }

    public class BluetoothGattService : Java.Lang.Object
    {
        public UUID Uuid { get; }

        public IList<BluetoothGattCharacteristic> Characteristics { get; } = new List<BluetoothGattCharacteristic>();
    }

    public class BluetoothGattCharacteristic : Java.Lang.Object
    {
        byte[] value;

        public BluetoothGattService Service { get; }
        public UUID Uuid { get; }
        public GattProperty Properties { get; }
        public GattWriteType WriteType { get; set; } = GattWriteType.Default;
        public IList<BluetoothGattDescriptor> Descriptors { get; } = new List<BluetoothGattDescriptor>();

        public byte[] GetValue() => value;

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }
    }

    public class BluetoothGattDescriptor : Java.Lang.Object
    {
        public static readonly IList<byte> EnableNotificationValue = new byte[] { 1, 0 };
        public static readonly IList<byte> DisableNotificationValue = new byte[] { 0, 0 };

        byte[] value;

        public UUID Uuid { get; }

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }
    }
}

namespace Android.Bluetooth.LE
{
    public enum ScanCallbackType { }

    /// <summary>Scans find nothing: no instrument is in range.</summary>
    public class BluetoothLeScanner : Java.Lang.Object
    {
        public void StartScan(ScanCallback callback) { }

        public void StopScan(ScanCallback callback) { }
    }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result) { }
    }

    public class ScanResult : Java.Lang.Object
    {
        public BluetoothDevice Device { get; }
        public int Rssi { get; }
        public ScanRecord ScanRecord { get; }
    }

    public class ScanRecord : Java.Lang.Object
    {
        public byte[] GetBytes() => null;
    }
}
