/*
 * Backs the legal information page: a header with a back button, and a one-group menu linking to
 * the manufacturer, terms of use, consent overview and privacy policy pages. The constructor
 * resolves the persistence manager into a static field and records a navigation event. InitMenu
 * then builds the menu and rebuilds it whenever cloud availability changes, replacing the Menu
 * instance and raising a property change for it. CreateRootMenu reads the stored latest user
 * consent and the cloud availability to decide whether the consent entry appears.
 */
namespace Gandalf.Consent.ViewModels
{
	using Classes;
	using Model;
	using Model.Consent;
	using MvvmCross.Core.ViewModels;
	using MvvmCross.Platform;
	using Persistence;
	using System.Collections.ObjectModel;
	using Gandalf.ViewModels.Terms;
	using System.Threading.Tasks;
	using Cloud;
	using Gandalf.ViewModels.Common.Factories;
	using Gandalf.ViewModels.More;

	public class ConsentLegalViewModel : MvxViewModel
	{
		private static IPersistenceManager _persistenceManager;
		private MenuViewModel menu = new MenuViewModel();
		public MenuViewModel Menu
		{
			get { return this.menu; }
		}

		public Gandalf.ViewModels.Common.HeaderViewModel Header
		{ 
			get;
			set;

		}

		public ConsentLegalViewModel()
		{
			Header = HeaderViewModelFactory.CreateHeader(Resources.Strings.LegalinfoHeaderTitle, ColorStyles.Light);
			Header.AddBackButton(this);

			Initialize();

			Common.Tracking.NavigationTracker.Navigation("LegalInformation");
		}

		/// <summary>
		/// There is no await in this method, so it runs to completion inside the constructor,
		/// blocking on Wait until the singleton is available; the static field is therefore set
		/// before CreateRootMenu reads it.
		/// </summary>
		private async void Initialize()
		{
			var persistenceManagerTask = Common.Singleton.Get<IPersistenceManager>();
			persistenceManagerTask.Wait();
			_persistenceManager = persistenceManagerTask.Result;
		}
		
		public async Task InitMenu()
		{
			var cm = await Common.Singleton.Get<CloudManager>();
			// Each call adds another handler, and every handler rebuilds the menu on each
			// availability change.
			cm.CloudAvailabilityChanged += async (sender, e) => await UpdateMenu();
			await UpdateMenu();
		}

		private async Task UpdateMenu()
		{
			this.menu = await CreateRootMenu();
			// The whole MenuViewModel is replaced rather than edited, so bound views learn of the
			// new menu only through this notification.
			RaisePropertyChanged("Menu");
		}

		/// <summary>
		/// Returns the "root" menu for this view model. 
		/// This is done in a static method to guarantee the same menu is always locally, 
		/// in case this menu is used in multiple views.
		/// </summary>
		/// <returns>The root menu</returns>
		private async static Task<MenuViewModel> CreateRootMenu()
		{
			var items = new ObservableCollection<MenuSimpleItemViewModel>();

			var result = new MenuViewModel
			{
				Groups = new ObservableCollection<MenuItemGroupViewModel>
				{
                    new MenuItemGroupViewModel
                    {
                        Items = items
                    }
				}
			};

            // Cloud availabillity
            var cloudAvailability = CloudAvailabilityInfo.Unknown;
            var checkerData = Model.HearingInstrumentCheckerJSON.HearingInstrumentCheckerData;

            // A disabled cloud gives Hidden, demo mode gives All whatever the stored consent, and
            // otherwise CloudManager's current value decides.
            if (checkerData.CloudDisabled) // Hide Settings
            {
                cloudAvailability = CloudAvailabilityInfo.Hidden;
            }
            else if (DemoModeHelper.IsInDemoMode)
            {
                cloudAvailability = CloudAvailabilityInfo.All;
            }
            else
            {
                var cm = await Common.Singleton.Get<CloudManager>();
                cloudAvailability = cm.CloudAvailability;
            }

            items.Add(new MenuItemBadgeViewModel(typeof(ManufacturerViewModel))
			{
				Text = Resources.Strings.MoreGeneralLegalSubmenuManufacturerText,
				AccessoryType = MenuItemAccessoryType.NavigationArrow
			});

			items.Add(new MenuItemBadgeViewModel(typeof(TermsReadViewModel))
			{
				Text = Resources.Strings.MoreGeneralLegalSubmenuTermsOfUseText,
				AccessoryType = MenuItemAccessoryType.NavigationArrow
			});

            #region Consent
            ConsentResult userConsent = (ConsentResult)_persistenceManager.GetUserSettingAsInt("settings.cloud.latestUserConsent");

            // Always show this, unless settings is set hidden
            if (cloudAvailability != CloudAvailabilityInfo.Hidden
                && (cloudAvailability != CloudAvailabilityInfo.None || userConsent != ConsentResult.Declined))
            {
                items.Add(new MenuItemBadgeViewModel(typeof(ConsentOverviewViewModel))
                {
                    Text = Resources.Strings.MoreGeneralLegalSubmenuConsentText,
                    AccessoryType = MenuItemAccessoryType.NavigationArrow
                });
            }
            #endregion Consent

            items.Add(new MenuItemBadgeViewModel(typeof(PrivacyPolicyViewModel))
			{
				Text = Resources.Strings.MoreGeneralLegalSubmenuPrivacyPolicyText,
				AccessoryType = MenuItemAccessoryType.NavigationArrow
			});

			return result;
		}
	}
}
