// ReSharper disable UnusedParameter.Local

namespace Gandalf.ROS.RFU.States
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Cloud;
    using Common;
    using global::Common.Statemachine.Model;
    using global::Common.Tracking;
    using Gandalf.ROS;
    using Model;
    using MvvmCross.Core.ViewModels;
    using MvvmCross.Platform;
    using ReSound.XPlatform.CloudCommonData;
    using ReSound.XPlatform.CloudCommonData.Models;
    using ViewModels;
    using ViewModels.Common;
    using ViewModels.Common.Pages;
    using global::Common;

    ///
    /// The instance of the flow will handle the resuming of the update
    /// through the following states:
    ///     Init - Setup the flow as flow was not already resume.
    ///     Intro - Gives the introduction to the cancel and resume flow
    ///     RebootNeeded - Provide instructions for rebooting the HAs
    ///     WaitingForReboot - Detect the hearing aids coming back
    ///     DetectRebootCompeleted - Pause momentarrily to allow user to see everything on the HI are back
    public sealed class RfuResumeInstance : AbstractRfuResumeInstance
    {
        #region Constants and Fields

        private const string DebugPrefix = "#### RfuResumeInstance: ";

        /// <summary>
        /// Built once, when the class is first used, by CreateCenteredCaptionHeader; every centered
        /// paragraph caption on these pages shares this one style.
        /// </summary>
        private static readonly FontStyle CenteredCaptionHeader = CreateCenteredCaptionHeader();

        private static readonly PelnoDor HeaderSpaceBackgroundColor = RosStylingHelper.MessageTitleBackgroundColor;

        /// <summary>
        /// Height of the divider that CreateHeaderSpace places above and below each title block.
        /// </summary>
        private const float HeaderSpaceHeight = 8f;
	
        #endregion Constants and Fields

        #region Constructors

        /// <summary>
        /// All three arguments are required. They are checked in the order stateData, viewModel,
        /// model, so when several are null the exception names stateData.
        /// </summary>
        public RfuResumeInstance(StateMachine<AbstractRfuResumeInstance> model, AbstractRfuPageViewModel viewModel, RfuFlow stateData)
        {
            if (stateData == null) throw new ArgumentNullException("stateData");

            if (viewModel == null) throw new ArgumentNullException("viewModel");

            if (model == null) throw new ArgumentNullException("model");

            this.FlowData = stateData;
            this.ViewModel = viewModel;
            this.Model = model;
        }

        /// <summary>
        /// Starts from the light theme's left-aligned caption header style and sets its alignment
        /// to Center. It runs only through the static field initializer above.
        /// </summary>
        private static FontStyle CreateCenteredCaptionHeader()
        {
            var style = SharedThemeManager.LightTheme.FontStyles.CaptionHeaderLeft;
            style.HorizontalAlignment = Alignment.Center;
            return style;
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// The state machine that every button, dialog and handler in this class drives by calling
        /// Evaluate with an event name.
        /// </summary>
        public StateMachine<AbstractRfuResumeInstance> Model { get; private set; }

        public AbstractRfuPageViewModel ViewModel { get; private set; }

        public RfuFlow FlowData { get; private set; }

        #endregion Public Properties

        #region Properties
		
        /// <summary>
        /// Lower-cased left or right ear label set in SetupAsync; CreateFailedNotWorkingElements
        /// formats it into the failure message.
        /// </summary>
        private string SideLabel { get; set; }

        private Earside Side { get; set; }

        /// <summary>
        /// Reads the singleton on each access, so each use sees the hearing model's current live
        /// system rather than a cached one.
        /// </summary>
        private IHearingSystem HearingSystem
        {
            get { return Mvx.GetSingleton<IHearingModel>().LiveHearingSystem; }
        }

        private IHearingInstrument HearingInstrument { get; set; }

        /// <summary>
        /// Set once in SetupAsync. Every text choice that tests it treats a value below 2 (0 or 1)
        /// as a single hearing aid.
        /// </summary>
        private int PairedHiCount { get; set; }

        /// <summary>
        /// Only the ear being updated goes through GetErrorState; the other ear uses
        /// GetSuccessState. For example, Side Left with HILeft in NotUsed gives NotUsed, and any
        /// other HILeft state gives Paired.
        /// </summary>
        private HearingInstrumentState LeftErrorState
        {
            get { return Side == Earside.Left ? GetErrorState(HearingSystem.HILeft) : GetSuccessState(HearingSystem.HILeft); }
        }

        private HearingInstrumentState RightErrorState
        {
            get { return Side == Earside.Right ? GetErrorState(HearingSystem.HIRight) : GetSuccessState(HearingSystem.HIRight); }
        }

        private HearingInstrumentState LeftSuccessState
        {
            get { return GetSuccessState(HearingSystem.HILeft); }
        }

        private HearingInstrumentState RightSuccessState
        {
            get { return GetSuccessState(HearingSystem.HIRight); }
        }

        /// <summary>
        /// Taken from FlowData in SetupAsync; ReportFailureAsync reads its HearingInstrument, so
        /// SetupAsync must have run first.
        /// </summary>
        private RemoteFirmwareUpdateInfo Package { get; set; }

        #endregion Properties

        #region Overrides of AbstractRfuInstance

        /// <summary>
        /// Fills the instance's data from the flow and the live hearing system, then raises
        /// InitCompleted so the state machine can choose the next state from RebootNeeded and
        /// InNormalMode.
        /// </summary>
        public override async Task SetupAsync()
        {
            this.PairedHiCount = HearingSystem.GetPairedHearingInstruments().Count;

            this.ViewModel.Footer.ButtonList.Clear();
            // The wait page with its spinner is loaded before the first await, so it stays on
            // screen while the mode query below runs.
            this.ViewModel.PageElements.Reload(this.CreateSetupElements());

            Package = FlowData.GetCurrentValue();
            var hiId = Package.HearingInstrument.HIID;
            // Matches on HIID through CompareTo equal to 0. When no paired instrument has that id,
            // HearingInstrument is left null.
            this.HearingInstrument =
                HearingSystem.GetPairedHearingInstruments().FirstOrDefault(x => x.Info.HIID.CompareTo(hiId) == 0);

            var rfuFlowMgr = Mvx.GetSingleton<RfuFlowManager>();
            // The worst mode across all paired instruments decides the flags, so a single aid
            // outside normal mode is enough to require a reboot.
            FirmwareUpdateManagerHIMode mode = await rfuFlowMgr.GetWorstHiModeForPairedHearingInstruments();
            this.SideLabel =
                (Package.HearingInstrument.EarSide == Earside.Left
                     ? Resources.Strings.ROSNewRSRDefineEarsideLabelLeft
                     : Resources.Strings.ROSNewRSRDefineEarsideLabelRight).ToLower();
            this.Side = Package.HearingInstrument.EarSide;

            // The two flags are always opposite here. For example, HIFoundInDFUMode gives
            // RebootNeeded true and InNormalMode false; only HIFoundInNormalMode gives the
            // reverse.
            this.RebootNeeded = mode != FirmwareUpdateManagerHIMode.HIFoundInNormalMode;
            this.InNormalMode = mode == FirmwareUpdateManagerHIMode.HIFoundInNormalMode;

            // Must come last, after every property above is set, because the next state's display
            // and guards read them.
            this.Model.Evaluate(this, "InitCompleted");
        }

        public override void SetupCancellingDisplay()
        {
            // Cancelling during the intro and cancelling during the reboot prompt both use the
            // same dialog.
            DisplayCancelDialog();
        }

        public override void SetupIntroDisplay()
        {
            // Each display method clears both button lists first, so buttons from the previous
            // state don't pile up.
            ClearButtons();
            // The centered footer button raises Resume; the toolbar cancel button raises
            // RequestCancel.
            this.ViewModel.Footer.AddButton(
                CreateCenteredActionButton(Resources.Strings.RemoteOptimizationRFXInstallationRetryButtonText, "Resume"));
            this.ViewModel.Buttons.Add(CreateCancelButton());

            this.ViewModel.Reload(this.CreateIntroElements());
        }

        public override void SetupRebootNeededDisplay()
        {
            ClearButtons();
            // Continue raises ContinueWaitForReboot, which moves the flow to waiting for the aids
            // to come back.
            this.ViewModel.Footer.AddButton(CreateCenteredActionButton(Resources.Strings.EntryflowButtonContinue,
                                                                       "ContinueWaitForReboot"));
            this.ViewModel.Buttons.Add(CreateCancelButton());
            this.ViewModel.Reload(this.CreateRebootNeededElements());
        }

        public override void DisplayResumeInstallation()
        {
            // Sets this page as the flow's Launcher before navigating to the preflight page, which
            // receives the flow by its Id.
            FlowData.Launcher = this.ViewModel;

            NavigationHelper.ShowViewModel<RfuPreflightViewModel>(new PageViewModelInitArguments {FlowId = FlowData.Id});
        }

        public override void SetupCancellingRebootDisplay()
        {
            DisplayCancelDialog();
        }

        public override void SetupWaitingForRebootDisplay()
        {
            // Only the spinner page is shown, with no buttons, so the user can't cancel while the
            // polling handler runs.
            ClearButtons();
            this.ViewModel.Reload(this.CreateWaitingForRebootElements());
        }

        /// <summary>
        /// Polls the worst mode until no aid is in DFU mode or 60 seconds have passed, then sets
        /// the flags and raises WaitingForRebootCompleted. Each poll awaits the previous query, and
        /// there is no pause between queries.
        /// </summary>
        public override async Task HandleWaitForRebootAsync()
        {
            // Hearing instrument might still be in normal mode so give it a few ms to transition
            await Task.Delay(200);
            // Time out if 60 secs elapsed
            TimeSpan timeOut = TimeSpan.FromSeconds(60);
            // The stopwatch starts after the 200 ms delay, so the whole wait can last about 60.2
            // seconds plus the last query.
            var watch = new System.Diagnostics.Stopwatch();
            watch.Start();

            // This starting value is replaced inside the do loop before the condition is first
            // tested, so at least one query always runs.
            var mode = FirmwareUpdateManagerHIMode.HIFoundInDFUMode;
            var rfuFlowMgr = Mvx.GetSingleton<RfuFlowManager>();
            do
            {
                mode = await rfuFlowMgr.GetWorstHiModeForPairedHearingInstruments();
            }
            while (mode == FirmwareUpdateManagerHIMode.HIFoundInDFUMode && (timeOut > watch.Elapsed));
            
            // Both flags come from the last query. DFU at timeout gives RebootFailed true and
            // InNormalMode false. Normal mode gives the reverse. Any other mode leaves both false.
            this.RebootFailed = mode == FirmwareUpdateManagerHIMode.HIFoundInDFUMode;
            this.InNormalMode = mode == FirmwareUpdateManagerHIMode.HIFoundInNormalMode;

            this.Model.Evaluate(this, "WaitingForRebootCompleted");
        }

        public override void SetupRebootCompletedDisplay()
        {
            ClearButtons();
            this.ViewModel.Reload(this.CreateRebootCompletedElements());
        }

        /// <summary>
        /// Holds the reboot-completed page for 4 seconds before raising HandlingRebootCompleted, so
        /// the hearing system's reported software version can update first.
        /// </summary>
        public override async Task HandleRebootCompletedAsync()
        {
            // There is a delay before Software version is updated in hearing system
            // Delay this state for quite a while so that shouldn't happen while in this state
            await Task.Delay(4000);
            this.Model.Evaluate(this, "HandlingRebootCompleted");
        }

        public override void SetupCancellingWaitingForRebootDisplay()
        {
            // There is no display for this, the next state will be another state that will check the version
        }

        public override void SetupFailedNotWorkingDisplay()
        {
            ClearButtons();
            // The only button left is the close/recovery button that the view model creates for
            // itself.
            ViewModel.Footer.AddButton(this.ViewModel.CreateCloseRecoveryButton(this.ViewModel));
            this.ViewModel.Reload(this.CreateFailedNotWorkingElements());
        }

        /// <summary>
        /// Sends a Failed status for this RFU id and hearing instrument to the cloud manager,
        /// unless installation is simulated. Any exception, whether from building the status or
        /// from the upload, is swallowed, so the method always completes normally.
        /// </summary>
        public override async Task ReportFailureAsync()
        {
            try
            {
                var status = new RemoteFirmwareUpdateDataModel
                    {
                        RFUID = FlowData.RfuId,
                        Status = RFUStatus.Failed,
                        RFUType = RemotePackageDataTypeRFU.FirmwareUpdate,
                        HearingInstrument = Package.HearingInstrument.ToHIDataModel(),
                    };

                if (!RfuInstallation.SimulateRfuInstallation)
                {
                    var cm = await Singleton.Get<Cloud.CloudManager>();

                    await cm.UpdateRfuStatusAsync(status);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Removes this flow from the RFU cache and saves only when the removal succeeded; a second
        /// call finds nothing to remove and does not save again.
        /// </summary>
        public override void Cleanup()
        {
            if (ROSCacheHelper.RfuCache.Items.Remove(FlowData))
            {
                ROSCacheHelper.RfuCache.Save();
            }
        }

        public override void SetupFailedWithWorkingHIsDisplay()
        {
            ClearButtons();
            // Same close/recovery button as the not-working failure page, with different text and
            // icon states.
            ViewModel.Footer.AddButton(this.ViewModel.CreateCloseRecoveryButton(this.ViewModel));
            ViewModel.Reload(this.CreateFailedWithWorkingHIsElements());
        }
        #endregion Overrides of AbstractRfuResumeInstance

        #region Methods

        /// <summary>
        /// Like every element builder here, this is a lazy iterator: nothing is created until
        /// Reload enumerates it. Both ears are drawn as Paired with errors hidden, because the real
        /// states aren't known yet.
        /// </summary>
        private IEnumerable<PageElementViewModel> CreateSetupElements()
        {
            // Label showing the hearing instrument
            foreach (var v in this.CreateTitleElement(Resources.Strings.RFUInstallationResumeTitle))
            {
                yield return v;
            }

            yield return CreateSpace(HeaderSpaceBackgroundColor, 40f);

            yield return CreateConnectionView(false, HearingInstrumentState.Paired, HearingInstrumentState.Paired);

            // Space
            yield return CreateSpace(HeaderSpaceBackgroundColor, 16f);

            yield return
                new ParagraphPageElementViewModel(Resources.Strings.RemoteOptimizationRFXInstallationLabelInstallUpdatePleaseWait, CenteredCaptionHeader)
                {
                    BackgroundColor = HeaderSpaceBackgroundColor
                };

            // Space
            yield return CreateSpace(HeaderSpaceBackgroundColor, 16f);

            yield return CreateSpinner();
        }

        /// <summary>
        /// The body text follows Side: Left uses the default retry body, and any other side uses
        /// the right-aid text.
        /// </summary>
        private IEnumerable<PageElementViewModel> CreateIntroElements()
        {
            // Label showing the hearing instrument
            foreach (var v in this.CreateTitleElement(Resources.Strings.RFUInstallationResumeTitle,
                                                      Side == Earside.Left
                                                          ? Resources.Strings.RFUInstallationResumeRetryBody
                                                          : Resources.Strings.RFUInstallationResumeRetryBodyRightHI))
            {
                yield return v;
            }

            // Errors are hidden, so only the colouring from the mapped states shows; any
            // non-Paired side is tinted with the Alert colour.
            yield return CreateConnectionView(false, LeftErrorState, RightErrorState);

            // Space
            yield return CreateSpace(HeaderSpaceBackgroundColor, 16f);

            yield return
                new ParagraphPageElementViewModel(Resources.Strings.RFUInstallationResumeRetryHeader, CenteredCaptionHeader)
                {
                    BackgroundColor =
                        HeaderSpaceBackgroundColor
                };

            // Space
            yield return CreateSpace(HeaderSpaceBackgroundColor, 16f);
        }

        private IEnumerable<PageElementViewModel> CreateRebootNeededElements()
        {
            // Below 2 paired aids the singular texts are used. For example, PairedHiCount 1 picks
            // the single-aid subtitle and caption, and 2 picks the plural ones.
            string subtitle = PairedHiCount < 2
	            ? Resources.Strings.RFUInstallationResumeRestartHearingAidSingle
	            : Resources.Strings.RFUInstallationResumeRestartHearingAids;
            string captionText = PairedHiCount < 2
                                     ? Resources.Strings.RFUInstallationResumeLabelRestartHaSingle
                                     : Resources.Strings.RFUInstallationResumeLabelRestartHA;

            // Label showing the hearing instrument
            foreach (var v in this.CreateTitleElement(Resources.Strings.RFUInstallationResumeTitle,
                                                      subtitle))
            {
                yield return v;
            }

            yield return new RebootAnimationPageElementViewModel();

            // Space
            yield return CreateSpace(HeaderSpaceBackgroundColor, 16f);

            yield return
                new ParagraphPageElementViewModel(captionText, CenteredCaptionHeader)
                {
                    BackgroundColor =
                        HeaderSpaceBackgroundColor
                };

            // Space
            yield return CreateSpace(HeaderSpaceBackgroundColor, 16f);
        }
		

        /// <summary>
        /// Failure page shown when the updated aid no longer works. The first message is the
        /// failed-text format filled with SideLabel, for example the lowered left label. A divider
        /// then separates it from the contact instructions.
        /// </summary>
        private IEnumerable<PageElementViewModel> CreateFailedNotWorkingElements()
        {
	        string message1 = string.Format(Resources.Strings.RFUInstallationFailedText2, SideLabel);
	        string title2 = Resources.Strings.RFUUltimateErrorContactHCPLabel;
	        string message2 = Resources.Strings.RFUInstructionsHCPContact;
	        
            yield return CreateHeaderSpace();

            yield return MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.RFUInstallationFailedTitle);
            yield return MessagePageElementViewModel.CreateHeaderMessageWithText(message1);
            // Error mode: HideErrors is off and the centre shows the failure icon.
            yield return CreateConnectionView(true, LeftErrorState, RightErrorState);

            // Unlike CreateSpace, this divider uses the theme background rather than the header
            // colour.
            yield return new DividerPageElementViewModel
                {
                    Height = 8f,
                    BackgroundColor = SharedThemeManager.LightTheme.Background,
                    IndentationLevel = -1f
                };

            yield return CreateHeaderSpace();

            yield return MessagePageElementViewModel.CreateCaptionHeaderWithText(title2);
            yield return MessagePageElementViewModel.CreateHeaderMessageWithText(message2);
        }

        /// <summary>
        /// Failure page shown when the aids still work. Title and message switch to singular below
        /// 2 paired aids, like the other pages.
        /// </summary>
        private IEnumerable<PageElementViewModel> CreateFailedWithWorkingHIsElements()
        {
            string message1 = Resources.Strings.RFUInstallationResumeUnsuccessfulBody1;
            string title2 = PairedHiCount < 2?
                Resources.Strings.RFUInstructionsFailureStillWorkingHeaderSingle :
                Resources.Strings.RFUInstructionsFailureStillWorkingHeader;
            string message2 = PairedHiCount < 2 ? 
                Resources.Strings.RFUInstructionsFailureOutOfSyncStillWorkingTextSingleHA :
                Resources.Strings.RFUInstructionsFailureOutOfSyncStillWorkingText;
            
            yield return CreateHeaderSpace();

            yield return MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.RFUInstallationFailedSubtitle);
            yield return MessagePageElementViewModel.CreateHeaderMessageWithText(message1);
            // Both sides go through GetSuccessState, so any instrument that is used is drawn as
            // Paired here as well.
            yield return CreateConnectionView(true, LeftSuccessState, RightSuccessState);

            yield return new DividerPageElementViewModel
                {
                    Height = 8f,
                    BackgroundColor = SharedThemeManager.LightTheme.Background,
                    IndentationLevel = -1f
                };

            yield return CreateHeaderSpace();

            yield return MessagePageElementViewModel.CreateCaptionHeaderWithText(title2);
            yield return MessagePageElementViewModel.CreateHeaderMessageWithText(message2);
        }

        private IEnumerable<PageElementViewModel> CreateWaitingForRebootElements()
        {
            // Subtitle and caption switch to their singular forms when fewer than 2 aids are
            // paired.
            string subtitle = PairedHiCount < 2 ? Resources.Strings.RFUInstallationResumeTextWaitingSingle 
                                                : Resources.Strings.RFUInstallationResumeTextWaiting;
            string captionText = PairedHiCount < 2 ? Resources.Strings.GCConnecting3BHeaderSingle 
                                                   : Resources.Strings.GCConnecting3BHeader;

            // Label showing the hearing instrument
            foreach (var v in this.CreateTitleElement(Resources.Strings.RFUInstallationResumeTitle, subtitle))
            {
                yield return v;
            }

            // Card image in place of the connection view while the aids are away.
            yield return CreateWaitingForRebootCardElement();
            
            // Space
            yield return CreateSpace(HeaderSpaceBackgroundColor, 16f);

            yield return
                new ParagraphPageElementViewModel(captionText, CenteredCaptionHeader)
                {
                    BackgroundColor =
                        HeaderSpaceBackgroundColor
                };

            // Space
            yield return CreateSpace(HeaderSpaceBackgroundColor, 16f);

            yield return CreateSpinner();
        }

        /// <summary>
        /// Passes a null subtitle, so CreateTitleElement yields only spacing and the title.
        /// </summary>
        private IEnumerable<PageElementViewModel> CreateRebootCompletedElements()
        {
            string captionText = PairedHiCount < 2
                                     ? Resources.Strings.RFUInstallationResumeLabelHAIFoundSingle
                                     : Resources.Strings.RFUInstallationResumeLabelHAIFound;
            // Label showing the hearing instrument
            foreach (var v in this.CreateTitleElement(Resources.Strings.RFUInstallationResumeTitle, null))
            {
                yield return v;
            }
            
            yield return CreateSpace(HeaderSpaceBackgroundColor, 40f);

            yield return CreateRebootCompletedCardElement();

            // Space
            yield return CreateSpace(HeaderSpaceBackgroundColor, 16f);

            yield return
                new ParagraphPageElementViewModel(captionText, CenteredCaptionHeader)
                {
                    BackgroundColor =
                        HeaderSpaceBackgroundColor
                };

            // Space
            yield return CreateSpace(HeaderSpaceBackgroundColor, 16f);

            yield return CreateSpinner();
        }

        /// <summary>
        /// Yields header space, title, an optional subtitle and header space again: four elements,
        /// or three when subTitle is null, empty or whitespace.
        /// </summary>
        private IEnumerable<PageElementViewModel> CreateTitleElement(string title, string subTitle = null)
        {
            yield return CreateHeaderSpace();

            yield return MessagePageElementViewModel.CreateCaptionHeaderWithText(title);
            
            if (!String.IsNullOrWhiteSpace(subTitle))
            yield return MessagePageElementViewModel.CreateHeaderMessageWithText(subTitle);

            yield return CreateHeaderSpace();

        }

        /// <summary>
        /// IndentationLevel -1 is used for every spacer divider in this class.
        /// </summary>
        private static PageElementViewModel CreateSpace(PelnoDor background, float height)
        {
            return new DividerPageElementViewModel
            {
                BackgroundColor = background,
                Height = height,
                IndentationLevel = -1f
            };
        }

        private static PageElementViewModel CreateHeaderSpace()
        {
            return CreateSpace(HeaderSpaceBackgroundColor, HeaderSpaceHeight);
        }

        private static PageElementViewModel CreateSpinner()
        {
            return new AnimatedSpinnerPageElementViewModel();
        }

        /// <summary>
        /// The button raises the given event name on the state machine; its can-execute delegate
        /// always returns true, so it is never disabled.
        /// </summary>
        private ToolbarButtonViewModel CreateCenteredActionButton(string text, string eventName)
        {
            var label = new LabelViewModel
                {
                    Text = text,
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight
                };

            // The lambda captures eventName, so each button keeps the event it was created with.
            var command = new SimplePageButtonCommand(_ => this.Model.Evaluate(this, eventName), _ => true);

            var button = new ToolbarButtonViewModel
                {
                    ButtonType = ToolbarButtonType.Standard,
                    Click = command,
                    HorizontalAlignment = Alignment.Center,
                    Label = label,
                };

            return button;			
        }

        private ToolbarButtonViewModel CreateCancelButton()
        {
            // Raises RequestCancel; the state machine then moves to a cancelling state, whose
            // display shows the cancel dialog.
            var cancelCommand = new SimplePageButtonCommand(obj => this.Model.Evaluate(this, "RequestCancel"), arg => true);
            var icon = new IconViewModel { IconName = "icon_close_m", NormalColor = SharedThemeManager.LightTheme.Element };

            ToolbarButtonViewModel toolbarButton = new ToolbarButtonViewModel
                {
                    ButtonType = ToolbarButtonType.Cancel,
                    Click = cancelCommand,
                    Icon = icon,
                };

            return toolbarButton;
        }

        /// <summary>
        /// Empties both the view model's toolbar buttons and the footer buttons; every display
        /// method that replaces buttons calls this first.
        /// </summary>
        private void ClearButtons()
        {
            this.ViewModel.Buttons.Clear();
            this.ViewModel.Footer.ButtonList.Clear();
        }
        /// <summary>
        /// With showError false the errors are hidden and the centre icon is left unchanged. Each
        /// side's colour comes from ColorForConnectionState.
        /// </summary>
        private ConnectionProgressViewModel CreateConnectionView(bool showError, HearingInstrumentState leftState, HearingInstrumentState rightState)
        {
            var element = new ConnectionProgressViewModel(true, false) { HideErrors = !showError};

            if (showError)
                UpdateCenterIcon(element, CreateErrorIcon());

            element.UpdateDisplay(HearingInstrumentSide.Left, leftState, ColorForConnectionState(leftState));
            element.UpdateDisplay(HearingInstrumentSide.Right, rightState, ColorForConnectionState(rightState));

            return element;
        }

        /// <summary>
        /// Paired returns null, the default styling. Every other state is tinted with the Alert
        /// colour.
        /// </summary>
        private PelnoDor? ColorForConnectionState(HearingInstrumentState state)
        {
            // For example, NotUsed gives the Alert colour and Paired gives null.
            return state != HearingInstrumentState.Paired ? SharedThemeManager.LightTheme.Alert : (PelnoDor?) null;
        }

        private void UpdateCenterIcon(ConnectionProgressViewModel element, IconViewModel icon)
        {
            // The check mark slot is switched on and filled with the given icon;
            // CreateConnectionView passes the red failure icon.
            element.ConnectionStatus.EnableCheckMark = true;
            element.ConnectionStatus.Success = true;
            element.ConnectionStatus.CheckMark = icon;
        }

        private static IconViewModel CreateErrorIcon()
        {
            return new IconViewModel { IconName = "con_middle_fail", NormalColor = SharedThemeManager.LightTheme.Alert };
        }

        private PageElementViewModel CreateWaitingForRebootCardElement()
        {
            // A fixed image with an empty colour.
            return new CardImagePageElementViewModel {Image = new IconViewModel { IconName = "atrusted_animation00", NormalColor = PelnoDor.Empty}};
        }

        private PageElementViewModel CreateRebootCompletedCardElement()
        {
            return new CardImagePageElementViewModel { Image = new IconViewModel { IconName = "pairing_found01", NormalColor = PelnoDor.Empty } };
        }

	    /// <summary>
	    /// Anything other than NotUsed collapses to Paired.
	    /// </summary>
	    private HearingInstrumentState GetErrorState(IHearingInstrument hi)
	    {
	        // The Paired case and the default both return Paired, so only NotUsed is kept as is.
	        switch (hi.State)
	        {
	            case HearingInstrumentState.NotUsed:
	                return HearingInstrumentState.NotUsed;
                case HearingInstrumentState.Paired:
                    return HearingInstrumentState.Paired;
                default:
	                return HearingInstrumentState.Paired;
	        }
	    }
		
        /// <summary>
        /// Apart from NotUsed, every state maps to Paired.
        /// </summary>
        private HearingInstrumentState GetSuccessState(IHearingInstrument hi)
        {
	        switch (hi.State)
	        {
		        case HearingInstrumentState.NotUsed:
			        return HearingInstrumentState.NotUsed;
	        }

	        return HearingInstrumentState.Paired;
        }

        /// <summary>
        /// Shows a two-button dialog and, when it closes, raises Cancel or AbortCancel depending on
        /// which button was pressed. The captured abortRecovery flag carries the choice from the
        /// button command into the completion handler.
        /// </summary>
        private void DisplayCancelDialog()
        {
            bool abortRecovery = false;
            // Runs when the dialog closes by any means. If no button was pressed the flag is still
            // false, so the flow raises AbortCancel and returns to where it was.
            Action<DialogViewModel> onCloseAction = dlg =>
            {
                if (abortRecovery)
                {
                    this.Model.Evaluate(this, "Cancel");
                        // This was canceled already User just did not click on anything
                }
                else
                {
                    this.Model.Evaluate(this, "AbortCancel"); // Got back from cancel dialog
                }
            };

            // The leave button only sets the flag and records a tracking event; the state change
            // happens later in onCloseAction.
            MvxCommand abortCommand = new MvxCommand(() =>
            {
                abortRecovery = true;
                RFUTracker.FirmwareUpdateInstalled("ResumeInstallation", "Leave", "NoFail");
            }); // Cancel Entryflow
            MvxCommand continueCommand = new MvxCommand(() =>
            {
                abortRecovery = false;
            }); // Go back

            List<DialogButtonViewModel> buttons = new List<DialogButtonViewModel>()
                                                      {
                                                          DialogViewModelInitArguments.CreateDefaultButton(
                                                              Resources.Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall, abortCommand),
                                                          DialogViewModelInitArguments.CreateBoldButton(
                                                              Resources.Strings
                                                                  .RFUInstallationResumeCloseNotificationLabelDontClose,
                                                              continueCommand)
                                                      };

            // The body text follows Side: Right uses the right-aid text and any other side uses
            // the default retry body, which is the same choice the intro page makes.
            DialogViewModel.ShowDialog(Resources.Strings.RFUInstallationResumeCloseNotificationHeader,
                                       Side == Earside.Right ? Resources.Strings.RFUInstallationResumeRetryBodyRightHI : Resources.Strings.RFUInstallationResumeRetryBody,
                                       buttons, completionHandler: onCloseAction);
        }
        #endregion Methods
    }
}
