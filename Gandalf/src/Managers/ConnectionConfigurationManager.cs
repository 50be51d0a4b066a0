/*
 * View model for the connection settings. Each value is read once from the persistence manager at
 * construction. A setter writes back only when MvvmCross SetProperty reports a change, and that
 * call also raises PropertyChanged.
 */
using MvvmCross.Core.ViewModels;

using Model;
using Persistence;
using Gandalf.Extensions;

namespace Gandalf.Managers
{
	public class ConnectionConfigurationManager : MvxViewModel, IConnectionManagerConfiguration
	{
		private IPersistenceManager persistenceManager;

		private bool disconnectWhenGoingToBackground;
		private bool bleConnectionEnabled;
		private bool useScanForDiscovery;
		private bool usePairedDevicesForDiscovery;

		public ConnectionConfigurationManager(IPersistenceManager persistenceManager)
		{
			this.persistenceManager = persistenceManager;

			// collect persisted values
			this.disconnectWhenGoingToBackground = persistenceManager.DisconnectWhenGoingToBackground();
			this.bleConnectionEnabled = persistenceManager.BLEConnectionEnabled();
			this.useScanForDiscovery = persistenceManager.UseScanForDiscovery();
			this.usePairedDevicesForDiscovery = persistenceManager.UsePairedDevicesForDiscovery();
		}

		public bool DisconnectWhenGoingToBackground
		{
			// Reads false while a locked-in instrument is in use, whatever is stored; the field
			// keeps the user's choice, which takes effect again when that ends.
			get => !persistenceManager.UsesLockedInInstrument() && disconnectWhenGoingToBackground;
			set
			{
				// Compares against the field, not the getter, so setting true while locked in
				// still stores true even though the property keeps reading false.
				if (this.SetProperty(ref disconnectWhenGoingToBackground, value))
				{
					persistenceManager.DisconnectWhenGoingToBackground(value);
				}
			}
		}

		public bool BLEConnectionEnabled
		{
			get => bleConnectionEnabled;
			set
			{
				if (this.SetProperty(ref bleConnectionEnabled, value))
				{
					persistenceManager.BLEConnectionEnabled(value);
				}
			}
		}

		public bool UseScanForDiscovery
		{
			get => useScanForDiscovery;
			set
			{
				if (this.SetProperty(ref useScanForDiscovery, value))
				{
					persistenceManager.UseScanForDiscovery(value);
				}
			}
		}

		public bool UsePairedDevicesForDiscovery
		{
			get => usePairedDevicesForDiscovery;
			set
			{
				if (this.SetProperty(ref usePairedDevicesForDiscovery, value))
				{
					persistenceManager.UsePairedDevicesForDiscovery(value);
				}
			}
		}

		public void OnManagerSystemReady()
		{
		}

		public void OnManagerSystemShutdown()
		{
		}
	}
}
