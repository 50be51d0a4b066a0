/*
 * Consent overview page. It shows a menu listing the consent declaration and each checkbox with a
 * selected or deselected icon, plus an Edit button that starts a consent change. InitMenu adds the
 * header buttons and rebuilds the menu whenever cloud availability, demo mode or the badge total
 * changes. Each rebuild fetches the user consent, stores a fresh context on the manager, and
 * decides whether editing is allowed through the static canStartConsent flag read by the Edit
 * command. Demo mode, unknown availability, expired consent, a newer version and errors each show
 * a single message instead of the checkbox list.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Gandalf.Classes;
using Common.Tracking;
using Resources;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Core.ViewModels;
using Cloud;
using MvvmCross.Platform;

namespace Gandalf.Consent.ViewModels
{
    public class ConsentOverviewViewModel : BaseConsentViewModel
    {
		/// <summary>
		/// Static, so every instance of the page shares the consent fetched by the latest rebuild.
		/// </summary>
		private static Model.Consent.ConsentInfo _consentInfo;

		private ToolbarButtonViewModel editButton;
		private static SimplePageButtonCommand EditConsentCommandButton;
		private MenuViewModel menu = new MenuViewModel();

		public ConsentOverviewViewModel()
		{
			// The command is stored in a static field, so constructing another page replaces it
			// for every later InitMenu and CreateRootMenu call.
			EditConsentCommandButton = new SimplePageButtonCommand(
				m => StartConsent(),
				m => CanStartConsent()
			);

			NavigationTracker.Navigation("GNOnlineServices");
		}

		public MenuViewModel Menu
		{
			get { return menu; }
		}

		/// <summary>
		/// Required or granted items get the green check icon; all others get the red deselected
		/// icon.
		/// </summary>
		public IconViewModel GetIcon(bool isRequired) => isRequired ? SelectedIcon : DeSelectedIcon;

		public static IconViewModel SelectedIcon
		{
			get
			{
				return new IconViewModel()
				{
					IconName = "icon_dot_check_selected_s",
					NormalColor = SharedThemeManager.LightTheme.Success
				};
			}
		}

		private static IconViewModel DeSelectedIcon
		{
			get
			{
				return new IconViewModel()
				{
					IconName = "icon_dot_denei_selected_m",
					NormalColor = SharedThemeManager.LightTheme.Alert
				};
			}
		}
		public async Task InitMenu()
		{
			var cm = await Common.Singleton.Get<CloudManager>();

			// Each of these events triggers a full menu rebuild, including a new consent fetch and
			// a new context.
			cm.CloudAvailabilityChanged += async (sender, e) => await UpdateMenu();
			DemoModeHelper.IsInDemoModeChanged += async (sender, e) => await UpdateMenu();

			var notificationsMgr = Mvx.GetSingleton<BadgeManager>();
			notificationsMgr.TotalChanged += async (sender, e) => await UpdateMenu();

			editButton = CreateButton(
				EditConsentCommandButton,
				CreateButtonLabel(Strings.ProgOverviewButtonEdit),
				null,
				ToolbarButtonType.Standard,
				Alignment.Right,
				Alignment.Left
			);

			Header.ButtonList.Add(editButton);

			Header.AddBackButton(this);

			await UpdateMenu();
		}
		private static bool canStartConsent = false;
		private static bool CanStartConsent()
		{
			return canStartConsent;
		}
		private async void StartConsent()
		{
			if (CanStartConsent())
			{
				try
				{
					IsBusy = true;
					// The flag is cleared before the request so a second press during it does
					// nothing. The finally block turns it back on, whether the request or the
					// rebuild threw.
					canStartConsent = false;

					var consentResult = Model.Consent.ConsentResult.NotSet;

					consentResult = await _consentManager.RequestConsentAsync(Model.Consent.ConsentState.Change);
					await UpdateMenu();
				}
				catch (Exception)
				{
				}

				finally
				{
					IsBusy = false;
					canStartConsent = true;
				}
			}
		}
		private async Task UpdateMenu()
		{
			menu = await CreateRootMenu();
			this.RaisePropertyChanged(nameof(Menu));
		}
		private static async Task<MenuViewModel> CreateRootMenu()
		{
			// Editing stays disabled unless the checkbox list is built below. Demo mode, unknown
			// availability, expired or renewal states and both error paths all leave it off.
			canStartConsent = false;
			var items = new ObservableCollection<MenuSimpleItemViewModel>();
			MenuViewModel result = new MenuViewModel
			{
				Groups = new ObservableCollection<MenuItemGroupViewModel>
				{
					new MenuItemGroupViewModel { HeaderText = Strings.ConsentPopupCaptionHeader1, Items = items,}
				}
			};

			try
			{
				var cloudAvailability = CloudAvailabilityInfo.Unknown;

				if (DemoModeHelper.IsInDemoMode)
				{
					items.Add(new MenuItemViewModel(null) { Text = Strings.ConsentOverviewDemoText });
				}
				else
				{
					var cm = await Common.Singleton.Get<CloudManager>();
					cloudAvailability = cm.CloudAvailability;

					// The busy item stays until availability changes, and that change event
					// triggers another rebuild (see InitMenu).
					if (cloudAvailability == CloudAvailabilityInfo.Unknown)
					{
						items.Add(new ActivityMenuItemViewModel { IsActive = true, Text = Strings.MyCyvezoAssistMenuTitleCheckingAvailability });
					}
					else
					{
						_consentInfo = await _consentManager.GetUserConsentAsync();
						// Every rebuild replaces the manager's shared context, so the details page
						// and later consent steps use this newly fetched consent.
						_consentManager.ConsentContextInstance = new States.ConsentContext(_consentInfo);

						// Expiry is checked before the new-version flag, so an expired consent
						// shows only the expiry message.
						if (_consentInfo.Status == CyveZo.XPlatform.CloudCommonData.ConsentStatus.Expired)
						{
							result.Groups.Clear();
							result.Groups.Add(new MenuItemGroupViewModel
							{
								HeaderText = Strings.ConsentExpiredRenewalTitleExpired,
								Items = new ObservableCollection<MenuSimpleItemViewModel>
								{
									new MenuItemViewModel(null) { Text = Strings.ConsentPopupTitleExpiredOrRenewalBody },
								},
							});
						}
						else if (_consentInfo.IsNewVersionAvailable)
						{
							result.Groups.Clear();
							result.Groups.Add(new MenuItemGroupViewModel
							{
								HeaderText = Strings.ConsentExpiredRenewalTitleRenewal,
								Items = new ObservableCollection<MenuSimpleItemViewModel>
								{
									new MenuItemViewModel(null) { Text = Strings.ConsentPopupTitleExpiredOrRenewalBody2 },
								},
							});
						}
						else
						{

							items.Add(new MenuItemCheckboxViewModel(typeof(ConsentDetailsViewModel), null) { ParameterValues = _consentInfo, Text = Strings.ConsentOverviewSectionDeclaration });
							foreach (var item in _consentManager.ConsentContextInstance.ConsentInfo.Checkboxes)
							{

								// With consent given, required items always show selected, because
								// the inner IsConsentGiven test is true at that point. Optional
								// items follow their IsChecked value. Without consent, every
								// checkbox shows deselected.
								if (_consentManager.ConsentContextInstance.ConsentInfo.IsConsentGiven)
								{
									if (item.IsRequired)
									{
										items.Add(new MenuItemCheckboxViewModel(typeof(ConsentDetailsViewModel), null) { ParameterValues = _consentInfo, Text = item.Title, Icon = _consentManager.ConsentContextInstance.ConsentInfo.IsConsentGiven ? SelectedIcon : DeSelectedIcon });
									}
									else
									{
										items.Add(new MenuItemCheckboxViewModel(typeof(ConsentDetailsViewModel), null) { ParameterValues = _consentInfo, Text = item.Title, Icon = item.IsChecked == true ? SelectedIcon : DeSelectedIcon });
									}

								}
								else
								{
									items.Add(new MenuItemCheckboxViewModel(typeof(ConsentDetailsViewModel), null) { ParameterValues = _consentInfo, Text = item.Title, Icon = DeSelectedIcon });
								}
							}
							// Editing is enabled only after the full checkbox list has been built.
							canStartConsent = true;

						}
					}
				}

				// Updates the Edit button's enabled state. An exception skips this line, even
				// though canStartConsent was already cleared at the start of the method.
				EditConsentCommandButton.RaiseCanExecuteChanged();
			}
			catch (System.Net.WebException)
			{
				result.Groups.Clear();
				result.Groups.Add(new MenuItemGroupViewModel
				{
					HeaderText = Strings.ConsentPopupBodyErrorMsgNoConnection1,
					Items = new ObservableCollection<MenuSimpleItemViewModel>
					{
						new MenuItemViewModel(null) {Text = Strings.ConsentOverviewCaptionErrorMsgNoCloud},
					},
				});
			}
			catch (Exception)
			{
				result.Groups.Clear();
				result.Groups.Add(new MenuItemGroupViewModel
				{
					HeaderText = Strings.ConsentPopupErrorTitleServiceDown1,
					Items = new ObservableCollection<MenuSimpleItemViewModel>
					{
						new MenuItemViewModel(null) {Text = Strings.ConsentPopupBodyErrorMsgServiceDown1},
					},
				});
			}

			return result;
		}

		protected override Task<PageElementViewModel[]> CreateItemsAsync()
		{
			return Task.FromResult(new PageElementViewModel[0]);
		}
	}
}
