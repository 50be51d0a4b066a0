/*
 * Holds the string names used for commands exchanged with the remote BLE side, plus two plain
 * records for device data. DeviceInfo and FoundDeviceInfo have no logic. MarshallingUtility fills
 * them from byte arrays in a fixed field order.
 */
using System;

namespace BLE.Remote
{
    class Commands
    {
        /// <summary>
        /// Plain names for operations such as scanning, connecting, discovery, notify, read, write,
        /// bond, MTU and host info; each value is the exact text matched on the other side.
        /// </summary>
        public const string START_SCANNING = "StartScanning";
        public const string STOP_SCANNING = "StopScanning";
        public const string RETRIEVE_DEVICES = "RetrieveDevices";

        public const string CONNECT = "Connect";
        public const string DISCONNECT = "Disconnect";

        public const string REGISTER_FOR_RSSI = "RegisterRSSI";
        public const string UNREGISTER_FOR_RSSI = "UnregisterRSSI";

        public const string DISCOVER_SERVICES = "DiscoverServices";
        public const string DISCOVER_CHARACTERISTICS = "DiscoverCharacteristics";
        public const string DISCOVER_DESCRIPTORS = "DiscoverDescriptors";

        public const string ADD_NOTIFY = "AddNotify";
        public const string REMOTE_NOTIFY = "RemoveNotify";

        public const string WRITE = "Write";
        public const string READ = "Read";
        public const string BOND = "Bond";
        public const string MTU = "MTU";
        public const string HOST = "Host";



        /// <summary>
        /// Names prefixed "On" pair with the requests above, for example WRITE with ON_WRITE and
        /// ON_WRITE_FAILED, and READ with ON_READ and ON_READ_FAILED.
        /// </summary>
        public const string ON_RETRIEVE_DEVICES = "OnRetrieveDevices";
        public const string ON_DEVICE_FOUND = "OnDeviceFound";
        public const string ON_RSSI = "OnRSSI";
        public const string ON_HOST_STATE_CHANGED = "OnHostStateChanged";
        public const string ON_STATE_CHANGED = "OnStateChanged";
        public const string ON_BOND_STATE_CHANGED = "OnBondStateChanged";

        public const string ON_DISCOVER_SERVICES_COMPLETED = "OnServiceDiscoveryCompleted";
        public const string ON_DISCOVER_CHARACTERISTICS_COMPLETED = "OnCharacteristicsDiscoveryCompleted";
        public const string ON_DISCOVER_DESCRIPTORS_COMPLETED = "OnDescriptorDiscoveryCompleted";

        public const string ON_WRITE = "OnWrite";
        public const string ON_WRITE_FAILED = "OnWriteFailed";
        public const string ON_READ = "OnRead";
        public const string ON_READ_FAILED = "OnReadFailed";
        public const string ON_NOTIFY = "OnNotify";
        public const string ON_MTU = "OnMTU";
        public const string ON_HOST_INFORMATION = "OnHostInfo";
        public const string ON_NAME_UPDATED = "OnName";
    }

    /// <summary>
    /// Fields follow the order DeserializeDevice reads them: name, UUID, then state. State is kept
    /// as text because it is sent as the device state's ToString() result.
    /// </summary>
    class DeviceInfo
    {
        public string Name;
        public Guid UUID;
        public string State;
    }

    /// <summary>
    /// Adds the advertisement and signal strength. DeserializeFoundDevice fills the base fields
    /// first by passing this object into DeserializeDevice.
    /// </summary>
    class FoundDeviceInfo : DeviceInfo
    {
        public int RSSI;
        public BLEAdvertisementPackage Advertisement;
    }
}
