using Common;
using System.ComponentModel;

namespace Model
{
    /// <summary>
    /// Connection managers configuration.
    /// </summary>
    public interface IConnectionManagerConfiguration : IManager, INotifyPropertyChanged
    {
        /// <summary>
        /// If connection manager should disconnect hearing system when app is not active anymore.
        /// </summary>
        /// <value><c>true</c> if disconnect when going to background; otherwise, <c>false</c>.</value>
        bool DisconnectWhenGoingToBackground { get; set; }

        /// <summary>
        /// If BluetoothLowEnergy connection is allowed. This must be enabled to start discovery.
        /// </summary>
        /// <value><c>true</c> if BLE connection enabled; otherwise, <c>false</c>.</value>
        bool BLEConnectionEnabled { get; }

        /// <summary>
        /// Use scanning for nearby devices during discovery.
        /// </summary>
        /// <value><c>true</c> if use scan for discovery; otherwise, <c>false</c>.</value>
        bool UseScanForDiscovery { get; }

        /// <summary>
        /// Use paired devices from OS device pairing manager to discovery nearby hearing systems.
        /// </summary>
        /// <value><c>true</c> if use paired devices for discovery; otherwise, <c>false</c>.</value>
        bool UsePairedDevicesForDiscovery { get; }
    }
}
