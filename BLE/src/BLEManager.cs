/*
 * Declares the platform-neutral Bluetooth LE contract: enums for adapter, connection, bond and
 * operation status, callback delegates, and a chain of interfaces from manager to device, service,
 * characteristic and descriptor. A caller starts from an IBLEManager and gets devices by scanning,
 * retrieval or CreateDevice. It connects them, then discovers services and characteristics, whose
 * reads, writes and change events carry the data. Each child exposes its parent (Service.Device,
 * Characteristics.Service, Descriptor.Characteristic), so any node can walk back up the chain.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;
using BLE.HI;

namespace BLE
{
    public enum BLEState
    {
        PoweredOff, PoweredOn
    }

	public enum BLEDeviceState
    {
        Disconnected, Connecting, Connected
    }

    public enum BLEBondState
    {
        Unbounded, Bonding, Bonded, Unavailable
    }

    public enum BLEStatusCode
    {
        SUCCESS, FAILED, DISCARDED
    }

    public delegate void BLEStateChanged(BLEState state);

	public delegate void DeviceStateChanged(IBLEDevice device);

	public delegate void RSSINotify(IBLEDevice device, float rssi);

	public delegate void DeviceBondStateChanged(IBLEDevice device);

	public delegate void DeviceNameChanged(IBLEDevice device);

	public delegate void CharacteristicChanged(IBLECharacteristics characteristics);

	/// <summary>
	/// Supplies the bytes lazily, so a Write overload can get its payload from a callback instead
	/// of a ready array.
	/// </summary>
	public delegate byte[] DataToWrite();

	/// <summary>
	/// Receives each advertisement found while scanning, with its parsed package and the signal
	/// strength as an int, unlike RSSINotify's float.
	/// </summary>
	public delegate void FoundScannedDevice(IBLEDevice device, BLEAdvertisementPackage advertismentData, int rssi);

    /// <summary>
    /// Each member is a distinct single bit, so Properties can hold several at once; for example
    /// Read | Notify is 0x02 | 0x10 = 0x12, and a capability is tested with bitwise AND.
    /// </summary>
    [Flags]
    public enum BLEProperty : ulong
    {
        Broadcast = 0x00000001,
        Read = 0x00000002,
        WriteWithoutResponse = 0x00000004,
        Write = 0x00000008,
        Notify = 0x00000010,
        Indicate = 0x00000020,
        AuthenticatedSignedWrites = 0x00000040,
        ExtendedProperties = 0x00000080,
        NotifyEncryptionRequired = 0x00000100,
        IndicateEncryptionRequired = 0x00000200,
    }


	public interface IBLEManager : IManager
	{
		Task<List<IBLEDevice>> RetrieveDevices(List<Guid> serviceUUIDs);
		/// <summary>
		/// Omitting serviceUUIDs passes null; found devices arrive through the callback rather than
		/// a return value.
		/// </summary>
		void StartScanning(FoundScannedDevice callback, List<Guid> serviceUUIDs = null);
		bool IsScanning { get; }
		void StopScanning();
		BLEState State { get; }
		IBLEDevice CreateDevice(Guid uuid);
		event BLEStateChanged OnStateChanged;
		
		Task<BLEHostInformation> GetHostInformation();

        BLE.HI.PlatformOS Platform { get; }
	}

	public interface IBLEDevice
	{
		event DeviceStateChanged OnDeviceStateChanged;
		event RSSINotify OnRSSIReceived;
		event DeviceBondStateChanged OnDeviceBondStateChanged;
		event DeviceNameChanged OnDeviceNameChanged;

        /// <summary>
        /// The name.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// The UUID.
        /// </summary>
        Guid UUID { get; }
        /// <summary>
        /// The MTU.
        /// </summary>
        uint MTU { get; }
        /// <summary>
        /// The state of the device.
        /// </summary>
        BLEDeviceState State { get; }
        /// <summary>
        /// The bond state.
        /// </summary>
        BLEBondState BondedState { get; }
        /// <summary>
        /// The Low Energy Services for the device -- all Services if services not set , otherwise just the services in the list.
        /// </summary>
        List<IBLEService> Services { get; }


        /// <summary>
        /// Callers that omit arguments pass timeout -1 and autoConnect true; the task's result is
        /// the state the device reached.
        /// </summary>
        Task<BLEDeviceState> Connect(int timeout = -1, bool autoConnect = true);
        Task<BLEDeviceState> Disconnect();
        Task<List<IBLEService>> DiscoverServices(List<Guid> serviceUUIDs = null);
        Task<BLEBondState> CreateBond();
        Task<uint> RequestMTU(uint request);
    }

	public interface IBLEService
	{
		Guid UUID { get; }
		string Name { get; }
		IBLEDevice Device { get; }
		List<IBLECharacteristics> Characteristics { get; }
		Task<List<IBLECharacteristics>> DiscoverCharacteristics(List<Guid> characteristicsUUID = null);
	}

	public interface IBLECharacteristics
	{
		IBLEService Service { get; }
		Guid UUID { get; }
		string Name { get; }
		byte[] Data { get; }
		BLEProperty Properties { get; }
		event CharacteristicChanged OnCharacteristicChanged;
		List<IBLEDescriptor> Descriptors { get; }
		Task<BLEStatusCode> Write(byte[] data, bool reliable = false);
		/// <summary>
		/// Takes its payload from a DataToWrite callback; reliable defaults to false in both
		/// overloads.
		/// </summary>
		Task<BLEStatusCode> Write(DataToWrite dateSource, bool reliable = false);
		Task<BLEStatusCode> Read();
		Task<List<IBLEDescriptor>> DiscoverDescriptors();
	}

	public interface IBLEDescriptor
	{
		IBLECharacteristics Characteristic { get; }
		Guid UUID { get; }
	}
}
