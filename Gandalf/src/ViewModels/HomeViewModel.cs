/*
 * Backs the home screen. The constructor registers the instance as the HomeViewModel singleton,
 * builds the child view models for cards, program overview, disabled state, the two slider pairs
 * and the top carousel, and then calls InitNudging. Nudging tips depend on the persistence manager
 * and NudgingManager that InitNudging resolves, so nothing in the nudging region may run before
 * the constructor finishes. SetNudgeMessage reads persisted user settings and decides whether to
 * show the nudging intro, publish a tip through NudgeMessage, or do nothing. The dialog buttons
 * for a tip call the handlers that record it as shown and store a UTC timestamp for the next
 * check.
 */
using Common.Tracking;
using Geofence.Plugin.Abstractions;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Geolocator.Abstractions;
using System.Collections;
using Gandalf.Nudging;
using Plugin.Connectivity.Abstractions;
using Gandalf.ViewModels.Common;
using Gandalf.Home;
using Gandalf.ViewModels.Home.Cards;
using Gandalf.Home.TopCarousel;

using MvvmCross.Localization;
using Resources;
using ReSound.XPlatform.Common;
using Gandalf.Classes;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.Helpers;
using Gandalf.ViewModels.EntryFlow;
using Gandalf.ViewModels.Nudging;

namespace Gandalf.ViewModels
{
    public class HomeViewModel : StateMachineViewModel, INudge
    {
        /// <summary>
        /// SetNudgeMessage compares the value from GetElapsedTimeFromLastNudge against this limit
        /// with a strict greater-than, so 2.0 does not open the intro and 2.1 does.
        /// </summary>
        private double DaysToStartNudgingIntro = 2.0;

        #region Nudging

        /// <summary>
        /// Backing field for NudgeMessage. The dialog handlers mark this stored message as shown,
        /// whatever message the dialog was built from.
        /// </summary>
        NudgeInformation nudgeMessage;
        private IPersistenceManager persistenceManager;
        private NudgingManager NudgingManager;
        public MvxCommand ShowFineTuning { get; private set; }

        public MvxCommand OnRefresh { get; private set; }
        
        public IMvxCommand ResetNudgeItemCommand { get; set; }
        public IMvxCommand NudgeItemNotAvailableCommand { get; set; }

        public MainViewModel MainViewModel { get; set; }

        /// <summary>
        /// Singleton.Get returns a task, and Wait blocks the constructor until the persistence
        /// manager is available. Every later nudging call reads persistenceManager and
        /// NudgingManager without a null check.
        /// </summary>
        public void InitNudging()
        {
            var result = global::Common.Singleton.Get<IPersistenceManager>();
            result.Wait();
            persistenceManager = result.Result;
            NudgingManager = Mvx.GetSingleton<Gandalf.Nudging.NudgingManager>();

            ResetNudgeItemCommand = new MvxCommand<NudgeInformation>(OnResetNudgeItemCommand);
            NudgeItemNotAvailableCommand = new MvxCommand<NudgeInformation>(OnNudgeItemNotAvailableCommand);
        }

        /// <summary>
        /// Checks run in a fixed order. An archive message is shown at once and skips every other
        /// gate. Otherwise the method stops when no hearing instrument is connected, when demo mode
        /// is on and the demo-nudging setting is off, when NudgingStatus is anything but true (null
        /// also stops it), or when the entry flow is not completed.
        /// </summary>
        public void SetNudgeMessage()
        {
            var nudgeLevel = (NudgingLevel)persistenceManager.GetUserSettingAsInt("settings.nudging.level");
            NudgeInformation nudgemessage = NudgingManager.GetNudgingMessage(nudgeLevel);

            if (nudgemessage != null && nudgemessage.ShowFromArchive)
            {
                NudgeMessage = nudgemessage;
                return;
            }

            if (!NudgingManager.AnyConnectedHearingInstruments())
                return;

            if (DemoModeHelper.IsInDemoMode && !persistenceManager.GetUserSettingAsBool("settings.nudging.in.demo.mode"))
                return;

            if (NudgingStatus != true)
                return;
            
            if (persistenceManager.GetUserSettingAsBool("settings.entry.flow.completed"))
            {
                // At the lowest level no tip has started yet, so this branch decides only whether
                // to open the intro screen. Accelerated mode opens it at once.
                if (nudgeLevel == NudgingLevel.NoNudgingLevel)
                {
                    bool Acceleratedmode = persistenceManager.GetUserSettingAsBool("settings.nudging.accelerated.mode");

                    if (Acceleratedmode)
                    {
                        ShowViewModel<NudgingIntroViewModel>();
                    }
                    else
                    {
                        string Timestamp = persistenceManager.GetUserSettingAsString("settings.nudging.time.stamp");
                        
                        // An empty timestamp means no nudge has been dismissed yet, so the
                        // elapsed-time check is skipped and the intro stays hidden.
                        if (Timestamp == string.Empty)
                            return;

                        double ElapsedTime = NudgingManager.GetElapsedTimeFromLastNudge();

                        if (ElapsedTime > DaysToStartNudgingIntro)
                            ShowViewModel<NudgingIntroViewModel>();
                    }
                }
                else
                {
                    // At a higher level the tip is published only when the manager returned one.
                    // If the state view model is the main one, its tab is first moved to index 0
                    // so that the tip appears on this screen.
                    if (nudgemessage != null)
                    {
                        var nudgeStateManager = Mvx.GetSingleton<NudgingStateManager>();
                        if (nudgeStateManager.StateChangedHandler != null)
                        {
                            var mainModel = nudgeStateManager.StateChangedHandler.StateViewModel as MainViewModel;
                            if (mainModel != null && mainModel.SelectedIndex != 0)
                                mainModel.SelectedIndex = 0;
                        }

                        NudgeMessage = nudgemessage;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the archive flag through ShowFromArchiveNudgeItem with false, then tells the user
        /// the feature is unavailable. The dialog can send them back to the tip list without
        /// marking the item as shown.
        /// </summary>
        private void OnNudgeItemNotAvailableCommand(NudgeInformation nudgeItem)
        {
            NudgingManager.ShowFromArchiveNudgeItem(nudgeItem, false);

            var message = "";
            var usingArticle = "";

            // If the localized text has no placeholder, message stays empty and the dialog shows
            // only the card titles.
            if (Resources.Strings.WatchFeatureIsNotAvailable.Contains("%@"))
                message = Resources.Strings.WatchFeatureIsNotAvailable.Replace("%@", "");

            // Joins the titles of the selected card's center cards with " / ". For titles A, B and
            // C the result is "A / B / C", and IndexOf keeps the separator off the last title.
            foreach (CenterCardViewModel centerCard in CardModel.SelectedCard.CenterCards)
            {
                usingArticle += centerCard.Title;

                if (CardModel.SelectedCard.CenterCards.IndexOf(centerCard) < CardModel.SelectedCard.CenterCards.Count -1)
                    usingArticle += " / ";
            }

            message += usingArticle;

            var dialogButtons = new List<DialogButtonViewModel>
                {
                    DialogViewModelInitArguments.CreateDefaultButton(Strings.NudgingTipBackToArchiveButton, new MvxCommand(() => NudgingBackToTips(false)), true),
                    DialogViewModelInitArguments.CreateDefaultButton(Strings.FavoriteDetailsButtonOK, null, true)
                };

            // The OK button has a null command, so it only closes the dialog.
            DialogViewModel.ShowDialog(null, message, dialogButtons);
        }

        private void OnResetNudgeItemCommand(NudgeInformation nudgeItem)
        {
            NudgingManager.ShowFromArchiveNudgeItem(nudgeItem, false);
        }

        /// <summary>
        /// Bound to the "don't show again" button of an automatic tip. It records the tip as shown,
        /// stores the time so that the elapsed-time check restarts, logs a tracking event and turns
        /// nudging off through MainViewModel.More. MainViewModel must therefore be assigned before
        /// this runs.
        /// </summary>
        public void NudginghandleNoThanks()
        {
            NudgingManager.MarkNudgeItemAsShown(nudgeMessage);
            // The invariant culture writes the timestamp in the same format whatever the device
            // locale is.
            persistenceManager.SetUserSetting("settings.nudging.time.stamp", DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture));
            persistenceManager.FlushUserSettings();            
            GuidingTipsTracker.GuidingTips("GuidingTip", "Disable");
            MainViewModel.More.NudgingStatus = false;
        }

        /// <summary>
        /// The archive dialog passes true, so the tip is first recorded as shown. The "not
        /// available" dialog passes false and only navigates.
        /// </summary>
        public void NudgingBackToTips(bool shown)
        {
            if (shown)
            {
                NudgingManager.MarkNudgeItemAsShown(nudgeMessage);
                persistenceManager.SetUserSetting("settings.nudging.time.stamp", DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture));
                persistenceManager.FlushUserSettings();
            }

            var nudgeStateManager = Mvx.GetSingleton<NudgingStateManager>();
         
            if (nudgeStateManager.StateChangedHandler != null)
            {
                var mainModel = nudgeStateManager.StateChangedHandler.StateViewModel as MainViewModel;
                // Tab 2 is where the tip list is reached, when the state view model is the main one.
                if (mainModel != null)
                    mainModel.SelectedIndex = 2;
            }
        }

        /// <summary>
        /// Records the current tip as shown and flushes the timestamp. For the four
        /// listening-program tips it also tells the top carousel to move to its selected item, so
        /// the program the tip refers to comes into view.
        /// </summary>
        public void NudginghandleGotIt(NudgeInformation nudgemessage)
        {
            NudgingManager.MarkNudgeItemAsShown(nudgeMessage);
            persistenceManager.SetUserSetting("settings.nudging.time.stamp", DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture));
            persistenceManager.FlushUserSettings();

            if (nudgeMessage.NudgeItem == NudgeItem.RestaurantProgram 
                || nudgeMessage.NudgeItem == NudgeItem.AllAroundProgram 
                || nudgeMessage.NudgeItem == NudgeItem.OutdoorProgram 
                || nudgeMessage.NudgeItem == NudgeItem.MusicProgram)
            {
                topCaruselle.SelectionMoveToSelectedCommand.Execute();
            }
        }

        /// <summary>
        /// Casts the integer straight to NudgeItem without checking it against the enum's values.
        /// </summary>
        public void IncrementNudgeUsecount(int nudgeItem)
        {
            NudgingManager.IncrementUseCount((NudgeItem)nudgeItem);
        }

        /// <summary>
        /// Read from persisted settings on every get, so the value survives restarts and Refresh
        /// shows stored changes. The setter writes only when the value differs, but it always
        /// raises the change notification.
        /// </summary>
        public bool? NudgingStatus
        {
            get { return persistenceManager.GetUserSettingAsBoolNullable("settings.nudging.status"); }
            set
            {
                if (value != NudgingStatus)
                    persistenceManager.SetUserSetting("settings.nudging.status", value.Value);

                RaisePropertyChanged(() => NudgingStatus);
            }
        }

        /// <summary>
        /// Archive tips get Back plus Got it. Automatic tips get Don't show again plus Got it.
        /// </summary>
        public IEnumerable<NudgingDialogButtonViewModel> GetNudgeDialogButtons(NudgeInformation nudgeMessage)
        {
            if (nudgeMessage.ShowFromArchive)
                return CreateNudgingArchiveDialogButtons();
            else
                return CreateNudgingAutoDialogButtons();
        }

        /// <summary>
        /// One list is shared by both builders. Each call clears and refills it, so a list returned
        /// earlier changes after the next call.
        /// </summary>
        public List<NudgingDialogButtonViewModel> NudgingDialogButtons { get; private set; } = new List<NudgingDialogButtonViewModel>();

        private List<NudgingDialogButtonViewModel> CreateNudgingArchiveDialogButtons()
        {
            NudgingDialogButtons.Clear();
            NudgingDialogButtons.Add(CreateBackButton());
            NudgingDialogButtons.Add(CreateGotItButton());
            return NudgingDialogButtons;
        }

        private List<NudgingDialogButtonViewModel> CreateNudgingAutoDialogButtons()
        {
            NudgingDialogButtons.Clear();
            NudgingDialogButtons.Add(CreateDontShowAgainButton());
            NudgingDialogButtons.Add(CreateGotItButton());
            return NudgingDialogButtons;
        }

        private NudgingDialogButtonViewModel CreateGotItButton()
        {
            // The lambda reads NudgeMessage when the button is pressed, not when the button is
            // created.
            return NudgingDialogViewModelInitArguments.CreateDefaultButton(Strings.NudgingTipConfirmButton, new MvxCommand(() => NudginghandleGotIt(NudgeMessage)), true, true);
        }

        private NudgingDialogButtonViewModel CreateDontShowAgainButton()
        {
            return NudgingDialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.NudgingTipCancelButton, new MvxCommand(NudginghandleNoThanks), true, false);
        }

        private NudgingDialogButtonViewModel CreateBackButton()
        {
            return NudgingDialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.NudgingTipBackToArchiveButton, new MvxCommand(() => NudgingBackToTips(true)), true, false);
        }

        /// <summary>
        /// Assigning NudgingStatus to itself stores nothing, because the values are equal. It only
        /// raises a NudgingStatus change before the new message is published, so bindings re-read
        /// the status together with the tip.
        /// </summary>
        public NudgeInformation NudgeMessage
        {
            get { return nudgeMessage; }
            set
            {
                NudgingStatus = NudgingStatus;
                nudgeMessage = value;
                RaisePropertyChanged(() => NudgeMessage);
            }
        }

        #endregion

        CardsViewModel cardModel;
        /// <summary>
        /// Created once in the constructor and exposed read-only. Several commands read its
        /// SelectedCard and programs.
        /// </summary>
        public CardsViewModel CardModel
        {
            get { return cardModel; }
        }

        HomeDisableStateViewModel disableStateModel;
        public HomeDisableStateViewModel DisableStateModel
        {
            get { return disableStateModel; }
            set { SetProperty(ref disableStateModel, value); }
        }

        private bool visible = false;

        public bool ProgramOverviewVisible
        {
            get { return visible; }
            set { SetProperty(ref visible, value); }
        }

        ProgramOverviewViewModel programOverview;
        public ProgramOverviewViewModel ProgramOverview
        {
            get { return programOverview; }
        }

        /// <summary>
        /// Needed by NudginghandleGotIt to move the carousel for program tips.
        /// </summary>
        TopCarouselViewModel topCaruselle;
        public TopCarouselViewModel TopCaruselle
        {
            get { return topCaruselle; }
        }

        ProgramManager programManager;
        public ProgramManager ProgramManager
        {
            get { return programManager; }
        }

        ButtonViewModel finetuneButton;
        public ButtonViewModel FineTuneButton
        {
            get { return finetuneButton; }
        }

        private bool cardsVisible = true;

        public bool CardsVisible
        {
            get { return cardsVisible; }
            set { SetProperty(ref cardsVisible, value); }
        }

        bool deviceVisible = false;
        /// <summary>
        /// Raises a change only when the value actually changes, which avoids redundant binding
        /// updates.
        /// </summary>
        public bool DeviceVisible
        {
            get
            {
                return deviceVisible;
            }
            set
            {
                if (deviceVisible != value)
                {
                    deviceVisible = value;
                    RaisePropertyChanged(() => DeviceVisible);
                }
            }
        }

        SliderPairViewModel deviceSliderPair;
        /// <summary>
        /// Created in the constructor as a DeviceSliderPairViewModel. The setter notifies only when
        /// a different instance is assigned.
        /// </summary>
        public SliderPairViewModel DeviceSliderPair
        {
            get
            {
                return deviceSliderPair;
            }
            set
            {
                if (deviceSliderPair != value)
                {
                    deviceSliderPair = value;
                    RaisePropertyChanged(() => DeviceSliderPair);
                }
            }
        }

        SliderPairViewModel volumeSliderPair;
        /// <summary>
        /// Created in the constructor as a VolumeSliderPairViewModel. The setter notifies only when
        /// a different instance is assigned.
        /// </summary>
        public SliderPairViewModel VolumeSliderPair
        {
            get
            {
                return volumeSliderPair;
            }
            set
            {
                if (volumeSliderPair != value)
                {
                    volumeSliderPair = value;
                    RaisePropertyChanged(() => VolumeSliderPair);
                }
            }
        }

        private HomeNotificationViewModel homeNotification = new HomeNotificationViewModel();
        public HomeNotificationViewModel HomeNotification
        {
            get { return homeNotification; }
            set { SetProperty(ref homeNotification, value); }
        }

        /// <summary>
        /// Registers this instance first, so later resolutions of HomeViewModel return it.
        /// InitNudging runs last, and ShowFineTuning touches NudgingManager only when executed, by
        /// which time InitNudging has set it.
        /// </summary>
        public HomeViewModel()
        {
            Mvx.RegisterSingleton(typeof(HomeViewModel), this);
            
            ShowFineTuning = new MvxCommand(() =>
            {
                // Both programs are ensured before fine tuning opens. Each opening also counts one
                // use of the sound enhancer for nudging.
                cardModel.EnsureLeftProgram();
                cardModel.EnsureRightProgram();

                ShowViewModel<FineTuningViewModel>();

                NudgingManager.IncrementUseCount(NudgeItem.SoundEnhancer);
            });
            OnRefresh = new MvxCommand(Refresh);

            programManager = MvvmCross.Platform.Mvx.GetSingleton<ProgramManager>();

            programOverview = Mvx.IocConstruct<ProgramOverviewViewModel>();
            cardModel = Mvx.IocConstruct<CardsViewModel>();
            disableStateModel = Mvx.IocConstruct<HomeDisableStateViewModel>();

            deviceSliderPair = Mvx.IocConstruct<DeviceSliderPairViewModel>();
            volumeSliderPair = Mvx.IocConstruct<VolumeSliderPairViewModel>();

            topCaruselle = Mvx.IocConstruct<TopCarouselViewModel>();

            // Both slider pairs are adjusted with false as soon as they are built, before any
            // binding reads them.
            volumeSliderPair.AdjustVolumes(false);
            deviceSliderPair.AdjustVolumes(false);

            finetuneButton = Common.Factories.ButtonViewModelFactory.CreateButton("icon_finetune_s", Resources.Strings.HomeButtonLabelFineTune, ShowFineTuning, ColorStyles.Dark);
            finetuneButton.ShowBorder = true;

            InitNudging();
        }

        /// <summary>
        /// Overridden with an empty body, so no cleanup runs here.
        /// </summary>
        public override void Cleanup()
        {
        }

        public override void TearDown()
        {
        }
        
        /// <summary>
        /// Raising every property makes bindings re-read values that are computed on read, such as
        /// NudgingStatus, from the persisted settings.
        /// </summary>
        void Refresh()
        {
            RaiseAllPropertiesChanged();
        }
    }
}
