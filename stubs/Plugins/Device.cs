// Stands in for the Xamarin Connectivity, DeviceInfo and Battery plugins (Plugin.Connectivity,
// Plugin.DeviceInfo, Plugin.Battery and their .Abstractions): the network is connected (setting
// IsConnected raises the change event), the phone is an Android one, and the battery stays at
// 100 %, discharging, so its change event never fires.
using System;
using Plugin.Battery.Abstractions;
using Plugin.Connectivity.Abstractions;
using Plugin.DeviceInfo.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }

    public interface IConnectivity
    {
        bool IsConnected { get; }
        event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new ConnectivityImplementation();
    }

    public class ConnectivityImplementation : IConnectivity
    {
        private bool isConnected = true;

        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                if (isConnected == value)
                    return;
                isConnected = value;
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = value });
            }
        }

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }
}

namespace Plugin.DeviceInfo.Abstractions
{
    public enum Platform
    {
        Android,
        iOS
    }

    public interface IDeviceInfo
    {
        Platform Platform { get; }
    }
}

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static IDeviceInfo Current { get; } = new DeviceInfoImplementation();
    }

    public class DeviceInfoImplementation : IDeviceInfo
    {
        /// <summary>
        /// This is fixed whatever the host runs on, where the plugin reports the operating system
        /// it actually runs on.
        /// </summary>
        public Platform Platform => Platform.Android;
    }
}

namespace Plugin.Battery.Abstractions
{
    public enum BatteryStatus
    {
        Charging,
        Discharging,
        Unknown
    }

    public class BatteryChangedEventArgs : EventArgs
    {
    }

    public interface IBattery
    {
        int RemainingChargePercent { get; }
        BatteryStatus Status { get; }
        event EventHandler<BatteryChangedEventArgs> BatteryChanged;
    }
}

namespace Plugin.Battery
{
    public static class CrossBattery
    {
        public static IBattery Current { get; } = new BatteryImplementation();
    }

    public class BatteryImplementation : IBattery
    {
        public int RemainingChargePercent { get; } = 100;
        public BatteryStatus Status { get; } = BatteryStatus.Discharging;

        /// <summary>
        /// Adding or removing a handler does nothing, so handlers are dropped; the plugin keeps
        /// them and raises the event when the charge or status changes.
        /// </summary>
        public event EventHandler<BatteryChangedEventArgs> BatteryChanged { add { } remove { } }
    }
}
