/*
 * Builds and keeps current the personal menu: a hearing-aid group, a learning group and, unless
 * the cloud is disabled, an assist group whose items depend on cloud availability, demo mode,
 * bonding, charging state and badge counts. Every rebuild goes through CreateRootMenu and is
 * assigned to Menu, which raises the property change that the view binds to. Rebuilds are
 * triggered by hearing-instrument property changes, hearing-system swaps, cloud and demo-mode
 * events, badge totals and submitted fitting ratings. InitMenu must run after construction to wire
 * those events and publish this instance through Parameters, and SetupHandler must run before
 * nudging state changes arrive. When the cloud reports no availability, the menu offers a command
 * that walks the user through consent and app registration.
 */
using System;
using System.Windows.Input;
using MvvmCross.Platform;
using MvvmCross.Core.ViewModels;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ROS.RSR;
using Gandalf.ROS.UpdatesAndRequests;
using Gandalf.ViewModels.Nudging;
using Cloud;
using Gandalf.ViewModels.FittingRating;
using Gandalf.ViewModels.UpdatesAndRequests;
using Gandalf.Classes;
using Gandalf.ROS.RFU;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Gandalf.ViewModels.Help;
using Gandalf.ROS.Common;
using static Model.HearingInstrumentCheckerJSON;
using ReSound.XPlatform.CloudCommonData;
using Model;
using Model.Consent;
using Persistence;
using ReSound.XPlatform.CloudCommonData.Models;
using System.ComponentModel;
using Plugin.DeviceInfo;
using Plugin.DeviceInfo.Abstractions;

namespace Gandalf
{
    /// <summary>
    /// Also acts as the nudging state handler, so nudging state changes reach the "more" view model
    /// of the main screen.
    /// </summary>
    public class PersonalViewModel : MvxViewModel, ViewModels.Nudging.INudginStateChangedHandler
    {
        /// <summary>
        /// Starts as an empty menu so that Menu is never null before InitMenu builds the real one.
        /// </summary>
        private MenuViewModel menu = new MenuViewModel();

        private readonly IEntryFlowManager EntryFlowManager;
        private readonly IConsentManager ConsentManager;
        private readonly IPersistenceManager PersistenceManager;
        private readonly CloudManager CloudManager;
        private readonly IFittingRatingRepository FittingRatingRepository;
        private readonly NudgingStateManager NudgingStateManager;
        private readonly IHearingModel HearingModel;
        /// <summary>
        /// The hearing system whose left and right instruments are currently observed. The bonding
        /// and charging checks read it on every menu rebuild.
        /// </summary>
        private IHearingSystem _hearingSystem;

        /// <summary>
        /// Image resource names assigned to ImageSource and ImageSourceRight on the menu items
        /// below.
        /// </summary>
        private static class ImageSourceNames
        {
            public const string MyResound_HearingAidUsageMenuTitle = "menu_usage_s";
            public const string MyResound_HearingAidFindMyHearingAidMenuTitle = "menu_finder_s";
            public const string MyResound_HearingAidPairNewHiMenuTitle = "menu_hearing_aid_s";

            public const string MyResound_HearingAidProfileMenuTitle = "";

            public const string MyResound_LearningAppMenuTitle = "menu_manual_s";
            public const string MyResound_LearningHearingAidMenuTitle = "menu_hearingaid_s";
            public const string MyResound_LearningIntroductionMenuTitle = "";
            public const string MyResound_LearningGuidingTipsMenuTitle = "menu_guiding_tips_s";

            public const string MyResound_UpdatesBondedHearingAids = "menu_unpair_s";
            public const string MyResound_UpdatesBondedHearingAidsAlert = "menu_about_s";
            public const string MyResound_UpdatesRequestNewFittingMenuTitle = "menu_request_s";
            public const string MyResound_UpdatesHearingAidUpdatesMenuTitle = "menu_hearingaidupdate_s";
            public const string MyResound_Updates_FirmwareUpdatesMenuTitle = "menu_firmupdate_s";

            public const string MyResound_ActivateMyResoundMenuTitle = "menu_activate_s";

            public const string MyResound_FittingRating = "menu_ros_fitting_s";
        }

        /// <summary>
        /// Reads StateViewModel as a MainViewModel, so SetupHandler must have set it first. The
        /// cast yields null for any other view model type.
        /// </summary>
        public void StateChanged(bool newState)
        {
            MainViewModel stateVM = StateViewModel as MainViewModel;
            stateVM.More.NudgingStatus = newState;
        } 
        /// <summary>
        /// Set by SetupHandler from MainViewModel and read only by StateChanged.
        /// </summary>
        public MvxViewModel StateViewModel { get; set; }

        /// <summary>
        /// Subscribes to the hearing model and the fitting-rating repository but builds no menu.
        /// The cloud, demo-mode and badge subscriptions and the first real menu come from InitMenu.
        /// </summary>
        public PersonalViewModel(
            NudgingStateManager nudgingStateManeger, 
            IHearingModel hearingModel, 
            IEntryFlowManager entryFlowManager, 
            IConsentManager consentManager, 
            IPersistenceManager persistenceManager, 
            CloudManager cloudManager,
            IFittingRatingRepository fittingRatingRepository
        )
        {
            NudgingStateManager = nudgingStateManeger;
            HearingModel = hearingModel;
            EntryFlowManager = entryFlowManager;
            ConsentManager = consentManager;
            PersistenceManager = persistenceManager;
            CloudManager = cloudManager;
            FittingRatingRepository = fittingRatingRepository;
            // The command's CanExecute reads the static canStartConsent flag.
            // CloundAvailabilityNoneConstruct sets that flag, and StartConsentFlow clears it while
            // it runs.
            this.StartConsentFlowCommand = new MvxCommand(async () => await StartConsentFlow(), () => CanStartConsentFlow());

            // Observes the current system immediately, so State and BatteryChargerState changes
            // trigger rebuilds even before any system change event.
            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
            // Handlers move from the old system to the new one before the rebuild, so the bonding
            // and charging checks read the new system's instruments. Raising the event with the
            // same system twice does nothing.
            hearingModel.CurrentHearingSystemChanged += async (oldHearingSystem, newHearingSystem) =>
                                                      {
                                                          if (oldHearingSystem != newHearingSystem)
                                                          {
                                                              DetachFromHearingSystem(oldHearingSystem);
                                                              AttachToHearingSystem(newHearingSystem);
                                                              await UpdateMenu();
                                                          }
                                                      };

            // The header's demo-mode indicator is hidden on this screen whatever the demo state
            // is.
            Header = HeaderViewModelFactory.CreateHeader(Resources.Strings.MyBrandnameHearingAidMenuTitleProfile, ColorStyles.Light);
            Header.DemoModeViewModel.ForceHidden();

            // A submitted rating removes the fitting-rating entry through RemoveFittingRatingMenu,
            // which does nothing in demo mode.
            FittingRatingRepository.FittingRatingSubmitted += (sender, e) => RemoveFittingRatingMenu();
        }

        /// <summary>
        /// Removes the instrument handlers during finalization only on Android. On other platforms
        /// the subscriptions stay on the last attached system.
        /// </summary>
        ~PersonalViewModel()
        {
            if (CrossDeviceInfo.Current.Platform == Platform.Android)
                DetachFromHearingSystem(_hearingSystem);
        }

        /// <summary>
        /// Registers this view model to receive nudging state callbacks and points StateViewModel
        /// at MainViewModel, which therefore has to be assigned before this call.
        /// </summary>
        public void SetupHandler()
        {
            NudgingStateManager.StateChangedHandler = this;
            StateViewModel = MainViewModel;
        }

        /// <summary>
        /// The setter is private, so menu changes come only from rebuilds inside this class. Each
        /// assignment notifies bound views.
        /// </summary>
        public MenuViewModel Menu
        {
            get { return menu; }
            private set
            {
                menu = value;
                RaisePropertyChanged(() => Menu);
            }
        }

        public HeaderViewModel Header { get; set; }

        public MainViewModel MainViewModel { get; set; }

        /// <summary>
        /// Each call adds another set of event subscriptions, and each of them rebuilds the whole
        /// menu when it fires.
        /// </summary>
        public void InitMenu()
        {
            // Cloud events are subscribed to only when the cloud is enabled. Registration rebuilds
            // the menu directly, and a new RSR being sent removes the fitting-rating entry.
            if(!HearingInstrumentCheckerData.CloudDisabled)
            {
                CloudManager.CloudAvailabilityChanged += async (sender, e) => await UpdateMenu();
                CloudManager.NewRSRSent += (sender, e) => RemoveFittingRatingMenu();
                CloudManager.AppRegisteredInCloud += (sender, e) => Menu = CreateRootMenu();
            }
            // Entering or leaving demo mode rebuilds the menu, because demo mode changes cloudInfo
            // and the rating and bonding checks.
            DemoModeHelper.IsInDemoModeChanged += async (sender, e) =>
                                                      {
                                                          await UpdateMenu();
                                                      };

            var badgeManager = Mvx.GetSingleton<BadgeManager>();
            badgeManager.TotalChanged += async (sender, e) => await UpdateMenu();
            
            // Must precede CreateRootMenu, which passes Parameters.ViewModel to the nudging
            // archive item. Otherwise that item would get null on the first build.
            Parameters.ViewModel = this;
            Menu = CreateRootMenu();
        }

        /// <summary>
        /// With refreshCloud false, or with the cloud disabled, this only rebuilds the menu from
        /// cached state. With refreshCloud true, it first asks the cloud manager singleton to
        /// refresh availability.
        /// </summary>
        public async Task UpdateMenu(bool refreshCloud = false)
        {
            if (refreshCloud && !HearingInstrumentCheckerData.CloudDisabled)
            {
                try
                {
                    var cloudManager =
                        await Common.Singleton.Get<CloudManager>();
                    await cloudManager.UpdateCloudAvailabilityAsync();
                }
                catch (Exception ex)
                {
                    // A failed refresh is shown only when the "settings.debug.mode" user setting
                    // is on and demo mode is off. In every other case it is swallowed and the
                    // rebuild still runs.
                    if (this.PersistenceManager.GetUserSettingAsBool("settings.debug.mode") && !DemoModeHelper.IsInDemoMode)
                    {
                        DialogViewModel
                            .ShowDialog("Cloud unreachable", ex.Message);
                    }
                }
            }

            // Runs whether or not the refresh succeeded, so the menu reflects whatever
            // availability the cloud manager now holds.
            Menu = CreateRootMenu();
        }

        /// <summary>
        /// Assigned in the constructor and attached to the activation item built by
        /// CloundAvailabilityNoneConstruct.
        /// </summary>
        private ICommand StartConsentFlowCommand;

        /// <summary>
        /// Builds a new menu tree on every call instead of editing the current one. The hearing-aid
        /// and learning groups are always present, and the assist section is added only when the
        /// cloud is enabled and something qualifies.
        /// </summary>
        private MenuViewModel CreateRootMenu()
        {
            var myResoundHearingAidItems =
                    new MenuItemGroupViewModel() {
                            HeaderText = Resources.Strings.MyResoundSectionHeaderHearingAid,
                            Items = new ObservableCollection<MenuSimpleItemViewModel>()
                        };
            var findHearingAidMenuItem =
                    new MenuItemViewModel(typeof(FinderViewModel), null) {
                            Text = Resources.Strings.MyResoundHearingAidMenuTitleFindMyHearingAid,
                            ImageSource = ImageSourceNames.MyResound_HearingAidFindMyHearingAidMenuTitle
                        };

            myResoundHearingAidItems.Items.Add(findHearingAidMenuItem);

            // The nudging archive item receives the instance stored in Parameters, which InitMenu
            // sets just before its first call here.
            var root =
                    new MenuViewModel() {
                            Groups = new ObservableCollection<MenuItemGroupViewModel>() {
                                myResoundHearingAidItems,
                                new MenuItemGroupViewModel() {
                                    HeaderText = Resources.Strings.MyResoundSectionHeaderLearning,
                                    Items = new ObservableCollection<MenuSimpleItemViewModel>() {
                                        new MenuItemViewModel(typeof(HelpViewModel), null) {
                                            Text = Resources.Strings.MyResoundLearningMenuTitleApp,
                                            ImageSource = ImageSourceNames.MyResound_LearningAppMenuTitle,
                                            AccessoryType = MenuItemAccessoryType.NavigationArrow
                                        },
                                        new MenuItemViewModel(typeof(NudgingArchiveViewModel), Gandalf.Parameters.ViewModel)
                                        {
                                            Text = Resources.Strings.MyMenuNudgingTipsText,
                                            ImageSource = ImageSourceNames.MyResound_LearningGuidingTipsMenuTitle,
                                            AccessoryType = MenuItemAccessoryType.NavigationArrow
                                        }
                                    }
                                }
                            },
                        };

            // With the cloud disabled, the menu holds only the hearing-aid and learning groups.
            if (!HearingInstrumentCheckerData.CloudDisabled)
            {
                try {
                    // Demo mode ignores the real cloud state. With RSR disabled it simulates
                    // firmware updates only (RfuOnly), and otherwise it simulates full
                    // availability (All), so in demo mode cloudInfo is never Unknown or None.
                    var cloudInfo = CloudAvailabilityInfo.Unknown;

                    if (DemoModeHelper.IsInDemoMode) {
                        if (Model.HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.RSRDisabled) {
                            cloudInfo = CloudAvailabilityInfo.RfuOnly;
                        } else {
                            cloudInfo = CloudAvailabilityInfo.All;
                        }
                    } else {
                        // Outside demo mode the cached availability is used, so a stale value
                        // persists until an availability change or UpdateMenu(true).
                        cloudInfo = CloudManager.CloudAvailability;
                    }

                    var myResoundAssistItems =
                        new MenuItemGroupViewModel() {
                            HeaderText = Resources.Strings.MyBrandnameSectionHeaderAssist,
                            Items = new ObservableCollection<MenuSimpleItemViewModel>()
                        };
                    // On Android, a bonded instrument replaces all other assist entries with one
                    // item that opens the bonded-device dialog. Availability is not consulted in
                    // that case.
                    if (CrossDeviceInfo.Current.Platform == Platform.Android && IsHearingInstrumentBonded())
                    {
                        myResoundAssistItems.Items.Add(
                            new MenuItemViewModel(typeof (BondedDeviceDialogViewModel), null) {
                                    Text = Resources.Strings.MyReSoundAssistDisabledText,
                                    ImageSource = ImageSourceNames.MyResound_UpdatesBondedHearingAids,
                                    ImageSourceRight = ImageSourceNames.MyResound_UpdatesBondedHearingAidsAlert
                                }
                        );
                    }
                    else if (cloudInfo == CloudAvailabilityInfo.Unknown)
                    {
                        // While availability is Unknown, a spinning "checking" item is shown in
                        // place of the assist entries.
                        myResoundAssistItems.Items.Add(
                            new ActivityMenuItemViewModel() {
                                IsActive = true,
                                Text = Resources.Strings.MyResoundAssistMenuTitleCheckingAvailability
                            }
                        );

                        // After 30 seconds this searches the Menu current at that moment, not this
                        // root, for the first activity item still showing the checking text. It
                        // stops the spinner and switches the text to the no-cloud message. If a
                        // rebuild has already replaced that item, nothing matches and nothing
                        // changes.
                        Task.Delay(30000).ContinueWith((t) => {
                            var found = false;
                            // The found flag stops the outer loop once the inner loop has updated
                            // an item, so at most one item changes.
                            foreach (var group in Menu.Groups)
                            {
                                if (found) { break; }
                                foreach (var item in group.Items)
                                {
                                    if (item is ActivityMenuItemViewModel &&
                                        item.Text == Resources.Strings.MyResoundAssistMenuTitleCheckingAvailability)
                                    {
                                        var vm = item as ActivityMenuItemViewModel;
                                        vm.IsActive = false;
                                        vm.Text = Resources.Strings.MyReSoundReSoundAssistNoCloud;
                                        found = true;
                                        break;
                                    }
                                }
                            }
                        });
                    }
                    else
                    {
                        // The rating entry is shown even when RSR availability is not reported,
                        // but it depends on CanRateFitting, which already excludes RSR-disabled
                        // builds.
                        if (CanRateFitting())
                        {
                            var badgeManager = Mvx.GetSingleton<BadgeManager>();
                            // Demo and live modes keep separate badge counters, so demo activity
                            // does not light the live badge.
                            var rftKey = DemoModeHelper.IsInDemoMode ? "RftRatingDemoCountKey" : "RftRatingPushCountKey";
                            int rft = badgeManager.GetTotal(rftKey);

                            myResoundAssistItems.Items.Add(
                                new MenuItemViewModel(typeof(FittingRatingParentViewModel), null)
                                {
                                    Text = Resources.Strings.FPRHeader,
                                    UserDisabled = IsCharging,
                                    ImageSource = ImageSourceNames.MyResound_FittingRating,
                                    Badge = rft > 0 ? BadgeViewModel.CreateDefaultInteraction("!") : null
                                }
                            );
                        }

                        // The request-fitting and updates entries need RSR enabled and
                        // IsRosAvailable explicitly true. A null value counts as unavailable.
                        if (!HearingInstrumentCheckerData.RSRDisabled)
                        {
                            if (cloudInfo.IsRosAvailable.HasValue
                                && cloudInfo.IsRosAvailable.Value)
                            {
                                var requestNewFittingMenuItem =
                                    new MenuItemViewModel(typeof (LaunchViewModel), null) {
                                        Text = Resources.Strings.MyResoundAssistMenuTitleRequestNewFitting,
                                        ImageSource = ImageSourceNames.MyResound_UpdatesRequestNewFittingMenuTitle,
                                    };
                                myResoundAssistItems.Items.Add(requestNewFittingMenuItem);

                                var badgeManager = Mvx.GetSingleton<BadgeManager>();
                                // The badge combines two counters. For example, 0 cloud updates
                                // and 2 fine-tuning pushes give 2, which is above 0, so "!" is
                                // shown. Only a sum of 0 hides it.
                                int pushCloudTotal =
                                    badgeManager.GetTotal("CloudUpdatesAndRequests") +
                                    badgeManager.GetTotal("RftPushCountKey");
                                var updatesAndRequestMenuItem =
                                    new MenuItemViewModel(typeof (UpdatesAndRequestsViewModel), null) {
                                        Text = Resources.Strings.MyResoundAssistMenuTitleSettingsAndRequests,
                                        UserDisabled = IsCharging,
                                        ImageSource = ImageSourceNames.MyResound_UpdatesHearingAidUpdatesMenuTitle,
                                        Badge = pushCloudTotal > 0 ? BadgeViewModel.CreateDefaultInteraction("!") : null
                                    };
                                myResoundAssistItems.Items.Add(updatesAndRequestMenuItem);
                            }
                        }

                        // The firmware-update entry needs IsRfuAvailable explicitly true and is
                        // disabled while any paired instrument is charging.
                        if (cloudInfo.IsRfuAvailable.HasValue
                            && cloudInfo.IsRfuAvailable.Value)
                        {
                            var badgeManager = Mvx.GetSingleton<BadgeManager>();
                            var rfuKey = DemoModeHelper.IsInDemoMode ? "RfuPushDemoCountKey" : "RfuPushCountKey";
                            int rfu = badgeManager.GetTotal(rfuKey);
                            var firmwareUpdatesMenuItem =
                                new MenuItemViewModel(typeof (RfuLaunchViewModel), null) {
                                    Text =
                                        Resources.Strings.MyResoundAssistMenuTitleFirmwareUpdates,
                                    UserDisabled = IsCharging,
                                    ImageSource = ImageSourceNames.MyResound_Updates_FirmwareUpdatesMenuTitle,
                                    Badge = rfu > 0 ? BadgeViewModel.CreateDefaultInteraction("!") : null
                                };
                            myResoundAssistItems.Items.Add(firmwareUpdatesMenuItem);
                        }

                        // With no cloud availability, the activation entry goes into its own
                        // assist group, added to root directly and not to myResoundAssistItems.
                        if (cloudInfo == CloudAvailabilityInfo.None)
                        {
                            CloundAvailabilityNoneConstruct(root);
                        }
                    }

                    // An assist group with no qualifying items is left out, so no empty header
                    // appears.
                    if (myResoundAssistItems.Items.Count > 0)
                        root.Groups.Add(myResoundAssistItems);
                } catch (Exception ex)
                {
                    // Any exception while building the assist section replaces it with one group
                    // whose only item shows the exception text.
                    root.Groups.Add(
                        new MenuItemGroupViewModel()
                        {
                            HeaderText = Resources.Strings.MyBrandnameSectionHeaderAssist,
                            Items = new ObservableCollection<MenuSimpleItemViewModel>() {
                                new MenuSimpleItemViewModel(null, null) {
                                    Text = "Failed to create remote services menu: "+ex
                                }
                            }
                        }
                    );
                }
            }

            return root;
        }

        /// <summary>
        /// Adds a group holding a single command item that starts the consent flow, with a "!"
        /// badge when the brand total from the badge manager is above zero.
        /// </summary>
        private void CloundAvailabilityNoneConstruct(MenuViewModel result)
        {
            BadgeManager badgeManager = Mvx.GetSingleton<BadgeManager>();
            int badge = badgeManager.GetMyBrandNameTotal();
            var ConsentFlowMenuItem = new CommandMenuItemViewModel(typeof(IConsentManager), this.StartConsentFlowCommand, null)
            {
                Text = Resources.Strings.MyReSoundActivateReSoundAssist,
                ImageSource = ImageSourceNames.MyResound_ActivateMyResoundMenuTitle,
            };

            ConsentFlowMenuItem.Badge = badge > 0 ? BadgeViewModel.CreateDefaultInteraction("!") : null;

            result.Groups.Add(
                new MenuItemGroupViewModel()
                {
                    HeaderText = Resources.Strings.MyBrandnameSectionHeaderAssist,
                    Items = new ObservableCollection<MenuSimpleItemViewModel>()
                    {
                        ConsentFlowMenuItem,
                    }
                }
            );
            // Enables the consent command. The flag is static, so it applies to every instance of
            // this view model.
            canStartConsent = true;
        }

        /// <summary>
        /// Demo mode never counts as bonded. Otherwise at least one side must be in use, connected
        /// and link-layer bonded, and either side alone is enough.
        /// </summary>
        private bool IsHearingInstrumentBonded()
        {
            if (HearingModel.DemoMode) return false; // Never show as bonded when in demo mode

            var hiLeft = _hearingSystem.HILeft;
            var hiRight = _hearingSystem.HIRight;
            if ((hiLeft.IsInUse && hiLeft.State == HearingInstrumentState.Connected && hiLeft.LLBondState == HILLBondState.Bonded) ||
                    (hiRight.IsInUse && hiRight.State == HearingInstrumentState.Connected && hiRight.LLBondState == HILLBondState.Bonded))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Recomputed on each read, so every rebuild takes a fresh charging state for the
        /// UserDisabled flags.
        /// </summary>
        private bool IsCharging
        {
            get { return GetSystemChargingState(); }
        }

        /// <summary>
        /// Returns true if at least one paired instrument reports Charging. With no paired
        /// instruments the loop does not run and the result is false.
        /// </summary>
        private bool GetSystemChargingState()
        {
            bool result = false;
            foreach (IHearingInstrument instrument in _hearingSystem.GetPairedHearingInstruments())
            {
                result |= instrument.BatteryChargerState == HIBatteryChargerState.Charging;
            }
            return result;
        }

        /// <summary>
        /// Checks run in order. RSR disabled always hides the entry, demo mode then always shows
        /// it, and after that the entry needs cloud availability and a ratings model whose status
        /// is neither NoApplicationResult nor RatingsAlreadySent.
        /// </summary>
        private bool CanRateFitting()
        {
            if (HearingInstrumentCheckerData.RSRDisabled) return false;           // Never show when RSR is disabled
            if (HearingModel.DemoMode) return true;                               // Always show when in demo mode

            if (CloudManager.CloudAvailability == CloudAvailabilityInfo.None) return false;

            RemoteFineTuningRatingsModel ratingsModel = CloudManager.RemoteFineTuningRatingsModel;
            if (ratingsModel == null) return false;                               // Do not show when there are no ratings

            return ratingsModel.Status != RFTRatingsStatus.NoApplicationResult &&
                   ratingsModel.Status != RFTRatingsStatus.RatingsAlreadySent;    // Do not show when there are no ratings or ratings are sent
        }

        /// <summary>
        /// Clearing the cached ratings model makes CanRateFitting return false, so the rebuild
        /// leaves the rating entry out. In demo mode the entry stays, matching CanRateFitting's
        /// demo rule.
        /// </summary>
        private void RemoveFittingRatingMenu()
        {
            if (this.HearingModel.DemoMode) return;

            this.CloudManager.RemoteFineTuningRatingsModel = null;
            Menu = CreateRootMenu();
        }

        /// <summary>
        /// Static because the flag it reads is static.
        /// </summary>
        private static bool CanStartConsentFlow()
        {
            return canStartConsent;
        }

        /// <summary>
        /// False while a consent flow is running and before the first activation entry is built,
        /// which keeps the command from starting a second flow.
        /// </summary>
        private static bool canStartConsent;
        /// <summary>
        /// Tries the user's cloud consent status first. If that throws, it falls back to the latest
        /// consent, and if that also throws, it registers the app directly. Every exception is
        /// swallowed, and the finally block re-enables the command.
        /// </summary>
        private async Task StartConsentFlow()
        {
            try
            {
                canStartConsent = false;
                try
                {
                    // 1. If the the user has a local consent, check how it looks in the cloud
                    var consentInfo = await ConsentManager.GetUserConsentStatusAsync();
                    // Maps NotAllowed to Logoff, NotSet to NotSet, and any other status with a
                    // newer version to NewVersion. A status with no new version keeps NotSet.
                    var consentState = ConsentState.NotSet;
                    if (consentInfo.Status == ConsentStatus.NotAllowed)
                    {
                        consentState = ConsentState.Logoff;
                    }
                    else if (consentInfo.Status == ConsentStatus.NotSet)
                    {
                        consentState = ConsentState.NotSet;
                    }
                    else if (consentInfo.IsNewVersionAvailable)
                    {
                        consentState = ConsentState.NewVersion;
                    }
                    await this.UpdateConsentAndRegister(consentState);
                }
                catch (Exception ex1)
                {
                    // Cloud does not have a consent for this user, or the request fails.
                    // Check the latest consent
                    try
                    {
                        // In this path the latest consent decides the next step: NotSet asks and
                        // registers, NotVisible or an empty device id requests a LocalAdhoc
                        // consent without registering, and any other status asks again and
                        // registers.
                        var latestConsentInfo = await ConsentManager.GetLatestConsentAsync();
                        if (latestConsentInfo.Status == ConsentStatus.NotSet)
                        {
                            // The consent has not been set, ask for it and register.
                            await this.UpdateConsentAndRegister(ConsentState.NotSet);
                        }
                        else if (latestConsentInfo.Status == ConsentStatus.NotVisible ||
                                 String.IsNullOrEmpty(CloudManager.MobileDeviceId))
                        {
                            // No consent exists, or the device has not been registered
                            await ConsentManager.RequestConsentAsync(
                                ConsentState.LocalAdhoc);
                        }
                        else
                        {
                            // A consent exists, ask for it again before re-registering.
                            await this.UpdateConsentAndRegister(ConsentState.NotSet);
                        }
                    }
                    catch (Exception ex2)
                    {
                        // The consent cannot be reached, or the latest version does not exist.
                        // Try to register, which will trigger the consent flow.
                        await CloudManager.RegisterAppAsync(CloudManager.CurrentRegistrationInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // Ignore.
            }
            finally
            {
                // Runs on success and failure alike, so the command can be used again after the
                // flow ends.
                canStartConsent = true;
            }
        }

        /// <summary>
        /// Get consent from user and if agreed, update and re-register
        /// </summary>
        private async Task UpdateConsentAndRegister(ConsentState state = ConsentState.NotSet)
        {
            // Registration follows any consent answer except Unknown, using the cloud manager's
            // current registration info.
            var result = await ConsentManager.RequestConsentAsync(state);
            if (result != ConsentResult.Unknown)
            {
                await CloudManager.RegisterAppAsync(CloudManager.CurrentRegistrationInfo);
            }
        }

        /// <summary>
        /// Must be paired with DetachFromHearingSystem on the same system. Attaching twice without
        /// detaching adds the handler twice.
        /// </summary>
        private void AttachToHearingSystem(Model.IHearingSystem newHearingSystem)
        {
            _hearingSystem = newHearingSystem;

            _hearingSystem.HILeft.PropertyChanged += HiPropertyChangedAsync;
            _hearingSystem.HIRight.PropertyChanged += HiPropertyChangedAsync;

            // Refreshes every bound property, because all of them may depend on the newly attached
            // system.
            RaiseAllPropertiesChanged();
        }

        // Remove event handlers added in AttachToHearingSystem
        private void DetachFromHearingSystem(Model.IHearingSystem oldHearingSystem)
        {
            // Only works because the same method group was subscribed in AttachToHearingSystem.
            // Removing a handler that was never added has no effect.
            oldHearingSystem.HILeft.PropertyChanged -= HiPropertyChangedAsync;
            oldHearingSystem.HIRight.PropertyChanged -= HiPropertyChangedAsync;
        }

        /// <summary>
        /// Rebuilds the menu only for State, which drives the bonding check, and
        /// BatteryChargerState, which drives the charging check. Other instrument property changes
        /// are ignored.
        /// </summary>
        private void HiPropertyChangedAsync(Object sender, PropertyChangedEventArgs e)
        {
            var hi = sender as IHearingInstrument;
            if (e.PropertyName == "State")
                Menu = CreateRootMenu();
            if (e.PropertyName == "BatteryChargerState")
            {
                Menu = CreateRootMenu();
            }
        }
    }

    /// <summary>
    /// Holds the instance published by InitMenu, which CreateRootMenu passes as the parameter of
    /// the nudging archive menu item.
    /// </summary>
    public static class Parameters
    {
        public static PersonalViewModel ViewModel
        {
            get;
            set;
        }
    }
}
