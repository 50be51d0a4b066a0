using System;
using System.Threading;
using System.Threading.Tasks;
using BLE.GATT;
using Common;

namespace BLE.HI
{
    /// <summary>
    /// A hearing instrument reached over one BLE device: its properties, its connection state and
    /// its trusted bond.
    /// </summary>
    public interface IHIPlatform
    {
        IBLEDevice Device { get; }
        GATTServerDescription ServerDescription { get; }
        HIInterfaceType InterfaceType { get; }
        HIPlatformConnectionState State { get; }
        HIPlatformTrustedBondMethod TrustedBondMethod { get; }
        bool InTrustedBondCreation { get; }
        TrustedBondInformation? CurrentTrustedBondInformation { get; }

        event ConnectionStateChanged OnConnectionStateChanged;
        event TustedConnectionLost OnLostTrustedConnection;

        Task InitializePlatform(IBLEDevice device, GATTServerDescription serverDescription);
        Task<byte[]> GetData(Guid uuid);
        Task SetData(Guid uuid, byte[] data);
        Task Read(IHIProperty[] properties, HIProgressReading progress = null);
        Task AddChangeListeners(IHIProperty[] properties, PropertyChanged changeListeners);
        void AddListener(Guid uuid, DataChanged listener);
        void RemoveListener(Guid uuid, DataChanged listener);

        /// <summary>
        /// The property of type T, created on first use; null when the instrument lacks it.
        /// </summary>
        Task<T> Get<T>() where T : IHIProperty;
        Task<IHIProperty> GetProperty(Type property);

        Task<HIPlatformBatteryLevel> GetBatteryLevel();
        Task<TrustedBondInformation> CreateTrustedBondUsingBoot();
        Task<TrustedBondInformation> CreateTrustedBondUsingPasscode(string passcode);
        Task CreateTrustedBondForDFU();
        Task EstablishTrustedBond(TrustedBondInformation information);
    }

    /// <summary>
    /// One value of the instrument, usually one GATT characteristic.
    /// </summary>
    public interface IHIProperty
    {
        Guid UUID { get; }
        string Name { get; }
        IHIPlatform Platform { get; }
        byte[] Data { get; }
        bool Readable { get; }
        bool Notifying { get; }
        /// <summary>
        /// True when notifications are held back while an operation on the property is queued.
        /// </summary>
        bool PreventNotification { get; }

        event PropertyChanged OnPropertyChanged;

        Task Initialize(IHIPlatform platform, string name, Guid uuid = default(Guid));
        Task<byte[]> Read();
        Task Write(byte[] data);
    }

    /// <summary>
    /// Finds the platform that fits a connected device and keeps one platform per device.
    /// </summary>
    public interface IHIPlatformDeviceManager : IManager
    {
        Task<IHIPlatform> Connect(IBLEDevice device, CancellationToken token = new CancellationToken());
        void Disconnect(IHIPlatform platform);
    }

    /// <summary>
    /// Lets a test tool watch and replace the keys and the traffic of the encrypted link.
    /// </summary>
    public interface IHIPlatformDebugHook
    {
        byte[] AppKey(int version, int index, byte[] key);
        byte[] HIIDTransform(byte[] hikey);
        void Encrypt(byte[] plain, byte[] encrypted);
        void Decrypt(byte[] encrypted, byte[] plain);
    }
}
