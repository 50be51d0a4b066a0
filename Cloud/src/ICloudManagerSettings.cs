using Persistence;
using Common;

namespace Cloud
{
    /// <summary>
    /// Dependencies supplied to the cloud manager.
    /// </summary>
    public interface ICloudManagerSettings
    {
        IFileSystemAdapter FileSystemAdapter { get; }

        IPersistenceManager SettingsManager { get; }

        /// <summary>
        /// If true device history records known from persistence will be sent to cloud
        /// </summary>
        bool RegisterKnownDevices { get; }

        INetworkMonitor NetworkMonitor { get; }
    }
}
