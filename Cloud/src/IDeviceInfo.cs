namespace Cloud
{
    /// <summary>
    /// Details identifying this phone or tablet to the cloud, including its push notification
    /// handle.
    /// </summary>
    public interface IDeviceInfo
    {
        string UniqueDeviceId { get; }

        DeviceType DeviceType { get; }

        string Model { get; }

        /// <summary>
        /// Returns the push notification service handle of the device.
        /// </summary>
        string PNSHandle { get; }

        string OSVersion { get; }

        string Manufacturer { get; }

        string UILanguage { get; }

        string AppPackageName { get; }

        string AppVersion { get; }
    }
}
