/*
 * Typed read and write helpers for user settings kept through IPersistenceManager. Each getter
 * reads a nullable bool and falls back to a default. The favourites and price-point flags use a
 * fixed true or false; the connection and discovery flags use a ResourceManager string parsed with
 * bool.Parse. Only the favourites and price-point setters flush after writing; the other setters
 * only set the value.
 */
using System.Collections.Generic;
using Gandalf.ViewModels.Common;
using Persistence;
using MvvmCross.Platform;
using System.Resources;
using Gandalf.Location;

namespace Gandalf.Extensions
{
	public static class PersistenceExtensions
	{
		private const string KeyDisconnectWhenGoingToBackground = "settings.disconnectWhenGoingToBackground";
        private const string KeyBLEConnectionEnabled = "settings.bleConnectionEnabled";
        private const string KeyUseScanForDiscovery = "settings.useScanForDiscovery";
        private const string KeyUsePairedDevicesForDiscovery = "settings.usePairedDevicesForDiscovery";

        /// <summary>
        /// Used when no auto program change value is stored for the current mode.
        /// </summary>
        const bool AutoDetectFavoritsDefaultValue = true;

        public static void SetFavoritesAutoUpdate(this IPersistenceManager persistenceManager, bool autoUpdate, bool isInDemoMode)
        {
            // Compares against the effective value, default included. With nothing stored, asking
            // for true returns here, because the default is already true, so no write, flush or
            // notification happens.
            if (GetFavoritesAutoUpdate(persistenceManager, isInDemoMode) == autoUpdate)
            {
                return;
            }

            persistenceManager.SetUserSetting(GetAutoProgramChangePreferenceName(isInDemoMode), autoUpdate);
            persistenceManager.FlushUserSettings();
            var locationManager = Mvx.GetSingleton<ILocationManager>();
            // The location manager gets the inverse flag: turning auto update off passes true.
            locationManager.BroadcastLocalNotifications(!autoUpdate);
        }

        public static bool GetFavoritesAutoUpdate(this IPersistenceManager persistenceManager, bool isInDemoMode)
        {
            return persistenceManager.GetUserSettingAsBoolNullable(GetAutoProgramChangePreferenceName(isInDemoMode))
                                     .GetValueOrDefault(AutoDetectFavoritsDefaultValue);
        }

        /// <summary>
        /// Demo mode and normal mode use separate keys, so a value set in one mode does not affect
        /// the other.
        /// </summary>
        private static string GetAutoProgramChangePreferenceName(bool isInDemoMode) => isInDemoMode ? "settings.auto.program.change.demo" : "settings.auto.program.change";

	    /// <summary>
	    /// hasShown defaults to true, so a bare call marks the differentiation as shown; passing
	    /// false clears it.
	    /// </summary>
	    public static void SetShownPricePointDifferentiation(this IPersistenceManager persistenceManager, bool hasShown = true)
	    {
	        persistenceManager.SetUserSetting("state.has.displayed.price.point.differentiation", hasShown);
	        persistenceManager.FlushUserSettings();
	    }
		
		public static bool HasShownPricePointDifferentiation(this IPersistenceManager persistenceManager)
		{
			return persistenceManager.GetUserSettingAsBoolNullable("state.has.displayed.price.point.differentiation").GetValueOrDefault(false);
		}

        public static bool DisconnectWhenGoingToBackground(this IPersistenceManager persistenceManager)
        {
            // The argument is evaluated before GetValueOrDefault runs. So the resource lookup and
            // bool.Parse happen on every call, even when a value is stored. A missing or
            // non-boolean resource string makes the getter throw.
            return persistenceManager.GetUserSettingAsBoolNullable(KeyDisconnectWhenGoingToBackground).GetValueOrDefault(
                    bool.Parse(Mvx.GetSingleton<ResourceManager>().GetString("DisconnectWhenGoingToBackground")));
        }

        /// <summary>
        /// Writes without a flush, unlike the favourites and price-point setters; the other
        /// connection and discovery setters below do the same.
        /// </summary>
        public static void DisconnectWhenGoingToBackground(this IPersistenceManager persistenceManager, bool state)
        {
            persistenceManager.SetUserSetting(KeyDisconnectWhenGoingToBackground, state);
        }

        public static bool BLEConnectionEnabled(this IPersistenceManager persistenceManager)
        {
            // Same pattern as DisconnectWhenGoingToBackground, with the default taken from the
            // BLEConnectionEnabled resource string.
            return persistenceManager.GetUserSettingAsBoolNullable(KeyBLEConnectionEnabled).GetValueOrDefault(
                bool.Parse(Mvx.GetSingleton<ResourceManager>().GetString("BLEConnectionEnabled")));
        }

        public static void BLEConnectionEnabled(this IPersistenceManager persistenceManager, bool state)
        {
            persistenceManager.SetUserSetting(KeyBLEConnectionEnabled, state);
        }

        public static bool UseScanForDiscovery(this IPersistenceManager persistenceManager)
        {
            // Default comes from the UseScanForDiscovery resource string, which is parsed on every
            // call.
            return persistenceManager.GetUserSettingAsBoolNullable(KeyUseScanForDiscovery).GetValueOrDefault(
                bool.Parse(Mvx.GetSingleton<ResourceManager>().GetString("UseScanForDiscovery")));
        }

        public static void UseScanForDiscovery(this IPersistenceManager persistenceManager, bool state)
        {
            persistenceManager.SetUserSetting(KeyUseScanForDiscovery, state);
        }

        public static bool UsePairedDevicesForDiscovery(this IPersistenceManager persistenceManager)
        {
            // Default comes from the UsePairedDevicesForDiscovery resource string, which is parsed
            // on every call.
            return persistenceManager.GetUserSettingAsBoolNullable(KeyUsePairedDevicesForDiscovery).GetValueOrDefault(
                bool.Parse(Mvx.GetSingleton<ResourceManager>().GetString("UsePairedDevicesForDiscovery")));
        }

        public static void UsePairedDevicesForDiscovery(this IPersistenceManager persistenceManager, bool state)
        {
            persistenceManager.SetUserSetting(KeyUsePairedDevicesForDiscovery, state);
        }
    }
}
