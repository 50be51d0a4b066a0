/*
 * Holds demo-mode state process-wide. The static constructor runs once on first use: it fetches
 * the hearing model and the persistence manager, reads the cloud URL and subscribes to
 * hearing-model and configuration changes before calling Refresh. IsInDemoMode mirrors the model's
 * DemoMode and is re-read after SetDemoMode or a DemoMode property change. The indicator is hidden
 * when either the persisted force flag or the plain flag is set, and every setter raises its
 * change event even when the value is unchanged.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Model;
using Model.Configuration;
using MvvmCross.Platform;
using Persistence;
using Gandalf.ROS.Common;
using Common;

namespace Gandalf.Classes
{
    public static class DemoModeHelper
    {
        private static IHearingModel hearingModel;
		private static IPersistenceManager persistenceManager;
		private static bool isInDemoMode;
		private static bool hideDemoModeIndicator;
		private static bool forceHideDemoModeIndicator;

        internal static string CloudURL;

        private static void OnIsInDemoModeChanged()
        {
            IsInDemoModeChanged.Raise(typeof(DemoModeHelper));
        }

        private static void OnHideDemoModeIndicatorChanged()
        {
            HideDemoModeIndicatorChanged.Raise(typeof(DemoModeHelper));
        }

        static DemoModeHelper()
        {
            hearingModel = Mvx.GetSingleton<IHearingModel>();
            hearingModel.PropertyChanged += Hm_PropertyChanged;
            Task<IPersistenceManager> persistenceTask = Singleton.Get<IPersistenceManager>();
            // Wait blocks whichever thread first touches the class until the persistence manager
            // is ready, because a static constructor cannot await.
            persistenceTask.Wait();
            persistenceManager = persistenceTask.Result;
            var configurationManager = Mvx.GetSingleton<ConfigurationManager>();
            CloudURL = configurationManager.Configuration.CloudUrl;
            configurationManager.ConfigurationChanged += ConfigurationChangedHandler;
            Refresh();
        }

		public static event EventHandler IsInDemoModeChanged;

		public static event EventHandler HideDemoModeIndicatorChanged;
		
		public static bool IsInDemoMode
		{
			get
			{
				return isInDemoMode;
			}
			private set
			{
				isInDemoMode = value;
				OnIsInDemoModeChanged();
			}
		}

		public static bool HideDemoModeIndicator
		{
			get
			{
				// Outside demo mode, Refresh sets the plain flag to true, so the indicator is
				// hidden either way. In demo mode, only the forced flag can hide it.
				return forceHideDemoModeIndicator || hideDemoModeIndicator;
			}
			set
			{
				hideDemoModeIndicator = value;
				OnHideDemoModeIndicatorChanged();
			}
		}

		public static bool ForceHideDemoIndicator
		{
			get
			{
				return forceHideDemoModeIndicator;
			}
			set
			{
				// This is the same key Refresh reads, so the next Refresh restores this value
				// instead of clearing it.
				persistenceManager.SetUserSetting("settings.hide.demo.label", value);
				forceHideDemoModeIndicator = value;
				OnHideDemoModeIndicatorChanged();
			}
		}

		public static void SetDemoMode(bool value)
		{
			// If the model raises PropertyChanged for DemoMode, Refresh also runs through
			// Hm_PropertyChanged.
			hearingModel.DemoMode = value;
			Refresh();
		}

        private static void Hm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IHearingModel.DemoMode))
            {
                Refresh();
            }
        }

        private static void ConfigurationChangedHandler(object sender, EventArgs e)
        {
            var cm = sender as ConfigurationManager;
            CloudURL = cm.Configuration.CloudUrl;
            OnHideDemoModeIndicatorChanged();
            // AdlSendInterval is read as minutes.
            Mvx.GetSingleton<ADLManager>().SetAdlInterval(TimeSpan.FromMinutes(cm.Configuration.AdlSendInterval));
        }

        public static void Refresh()
        {
            forceHideDemoModeIndicator = persistenceManager.GetUserSettingAsBool("settings.hide.demo.label");
            // IsInDemoMode must be set first, because the next line derives the plain hide flag
            // from it.
            IsInDemoMode = hearingModel.DemoMode;
            HideDemoModeIndicator = !IsInDemoMode;
        }
    }
}
