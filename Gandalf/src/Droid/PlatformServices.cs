using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Android.App;
using Android.Content;
using Cloud;
using Common;
using Common.ErrorHandling;
using Gandalf.Classes;
using Gandalf.Managers.CallManager;
using Gandalf.NotificationPermission;
using Gandalf.ROS.Common;
using Gandalf.ViewModels;
using Gandalf.ViewModels.EntryFlow;
using Model;
using MvvmCross.Core.ViewModels;
using Persistence;
using Plugin.Connectivity;

namespace Gandalf.Droid
{
    /// <summary>The app's version from its assembly, the system's from the phone.</summary>
    public class AppInfo : IAppInfo
    {
        private static readonly Version App = typeof(App).GetTypeInfo().Assembly.GetName().Version;
        private static readonly Version Os = new Version(Android.OS.Build.VERSION.Release + ".0");

        public string AppVersion => App.ToString(2);
        public string AppVersionBuild => App.ToString(3);
        public string AppSystemVersion => Os.ToString(2);
        public DateTime AppManufactureDate => BuildInfo.TimeStampUtc;

        public bool DoesSystemSupportVersion(int major, int minor) => Os >= new Version(major, minor);
    }

    /// <summary>The phone is in a call while IsInCall is set (never, unless set).</summary>
    public class CallManager : ICallManager
    {
        private bool isInCall;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsInCall
        {
            get { return isInCall; }
            set
            {
                isInCall = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInCall)));
            }
        }
    }

    /// <summary>
    /// The phone as the cloud registers it: an id made once per installation and kept in the
    /// settings, the phone's model and system, the app's package and version; no push service.
    /// </summary>
    public class DeviceInfo : IDeviceInfo
    {
        private const string DeviceIdSetting = "settings.device.id";

        public DeviceInfo(Context context, IPersistenceManager persistence, IAppInfo appInfo)
        {
            UniqueDeviceId = persistence.GetUserSettingAsString(DeviceIdSetting);
            if (string.IsNullOrEmpty(UniqueDeviceId))
                persistence.SetUserSetting(DeviceIdSetting, UniqueDeviceId = Guid.NewGuid().ToString());
            AppPackageName = context.PackageName;
            AppVersion = appInfo.AppVersionBuild;
        }

        public string UniqueDeviceId { get; }
        public DeviceType DeviceType => DeviceType.Phone;
        public string Model => Android.OS.Build.Model;
        public string PNSHandle => null;
        public string OSVersion => Android.OS.Build.VERSION.Release;
        public string Manufacturer => Android.OS.Build.Manufacturer;
        public string UILanguage => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        public string AppPackageName { get; }
        public string AppVersion { get; }
    }

    public class NetworkMonitor : INetworkMonitor
    {
        public NetworkMonitor()
        {
            CrossConnectivity.Current.ConnectivityChanged += (sender, e) => StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsNetworkAvailable => CrossConnectivity.Current.IsConnected;

        public event EventHandler StatusChanged;
    }

    /// <summary>Text files in the app's files folder; a missing file reads as null.</summary>
    public class FileSystemAdapter : IFileSystemAdapter
    {
        private readonly string folder;

        public FileSystemAdapter(string folder)
        {
            this.folder = folder;
        }

        public string ReadText(string fileName)
        {
            var path = Path.Combine(folder, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void WriteText(string fileName, string text)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, fileName), text);
        }
    }

    public class CloudManagerSettings : ICloudManagerSettings
    {
        public CloudManagerSettings(IFileSystemAdapter fileSystemAdapter, IPersistenceManager settingsManager, INetworkMonitor networkMonitor)
        {
            FileSystemAdapter = fileSystemAdapter;
            SettingsManager = settingsManager;
            NetworkMonitor = networkMonitor;
        }

        public IFileSystemAdapter FileSystemAdapter { get; }
        public IPersistenceManager SettingsManager { get; }
        public bool RegisterKnownDevices => false;
        public INetworkMonitor NetworkMonitor { get; }
    }

    /// <summary>The platform's settings (DroidSettings), as a manager so Singleton can hold it.</summary>
    public class SettingsResourceManager : ResourceManager, IManager
    {
        public SettingsResourceManager() : base("Resources.DroidSettings", typeof(Resources.DroidSettings).GetTypeInfo().Assembly)
        {
        }

        public void OnManagerSystemReady() { }
        public void OnManagerSystemShutdown() { }
    }

    /// <summary>Shows the log manager's messages as the app's dialogs.</summary>
    public class DialogMessagePresenter : IMessagePresenter
    {
        public void PresentMessage(MessageLevel level, string title, string message, IEnumerable<IResponseOption> responseOptions)
        {
            if (responseOptions == null)
                DialogViewModel.ShowDialog(title, message);
            else
                DialogViewModel.ShowDialog(title, message, responseOptions.Select(o => DialogViewModelInitArguments.CreateDefaultButton(o.Title, new MvxCommand(o.Choose))).ToList());
        }
    }

    /// <summary>The phone is paired at system level with no instrument.</summary>
    public class PairingProvider : IPairingProvider
    {
        public PairingConfiguration Configuration => PairingConfiguration.None;

        public event EventHandler OnPairingChanged { add { } remove { } }

        public void OnManagerSystemReady() { }
        public void OnManagerSystemShutdown() { }
    }

    /// <summary>Opens the phone's Bluetooth settings, where the user can end the other bond.</summary>
    public class DeviceBondedHandler : IDeviceBondedHandler
    {
        private readonly Context context;

        public DeviceBondedHandler(Context context)
        {
            this.context = context;
        }

        public void ShowDeviceBondedInfo()
        {
            context.StartActivity(new Intent(Android.Provider.Settings.ActionBluetoothSettings));
        }
    }

    /// <summary>The other app is not installed, and the phone has no store to open.</summary>
    public class EntryFlowInterface : IEntryFlowInterface
    {
        public bool CanOpenApp() => false;
        public void OpenApp() { }
        public void DownloadApp() { }
    }

    /// <summary>A system notification is posted to the phone's notification manager, tagged with its id.</summary>
    public class NotificationCreationManager : INotificationCreationManager
    {
        private readonly Context context;

        public NotificationCreationManager(Context context)
        {
            this.context = context;
        }

        public void CreateSimpleNotification(string title, string body, string notificationId)
        {
            var notification = new Notification.Builder(context).SetContentTitle(title).SetContentText(body).Build();
            ((NotificationManager)context.GetSystemService(Context.NotificationService)).Notify(notificationId, 0, notification);
        }

        public void OnManagerSystemReady() { }
        public void OnManagerSystemShutdown() { }
    }
}
