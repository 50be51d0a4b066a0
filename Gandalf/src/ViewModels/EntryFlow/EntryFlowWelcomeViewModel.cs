/*
 * Runs the welcome step of the entry flow, which shows a checklist of labels and icons and a Show
 * me button that opens the reboot video options. It advances the state machine in two ways. A Next
 * event is sent when the pairing provider reports a configuration. An Auto event is sent when, one
 * second after a Bluetooth state change, Bluetooth is on and hearing instruments are paired at OS
 * level. On resume with nothing paired, it shows an error and a retry button instead.
 */
namespace Gandalf.ViewModels.EntryFlow
{
    using MvvmCross.Core.ViewModels;
    using Gandalf.ViewModels.Common;
    using Gandalf.ViewModels.Common.Factories;
    using Model;
    using MvvmCross.Platform;
    using System;
    using System.Threading.Tasks;
    /// <summary>
    /// Welcome
    /// </summary>
    public class EntryFlowWelcomeViewModel : EntryFlowViewModel
    {
        #region Fields
        /// <summary>
        /// Set while a Bluetooth-triggered advance is waiting, so further state changes during the
        /// one-second wait are ignored; it is reset in OnInit and after each attempt.
        /// </summary>
        private bool isNavigating;
        #endregion

        #region Fields and Properties
        /// <summary>
        /// Charging Button
        /// </summary>
        private ButtonViewModel chargingButton;

        /// <summary>
        /// indicates it should show the 'rebooting hi' description
        /// </summary>
        private bool rebootPresentationVisible;		

        /// <summary>
        /// Handles EntryFlow SLM initialization
        /// </summary>
        protected override void OnInit()
        {
            isNavigating = false;
            var configuration = Mvx.GetSingleton<IConnectionManagerConfiguration>();
            // The Next button is added only when discovery uses scanning and the flow is not
            // currently in the pairing state.
            if (configuration.UseScanForDiscovery
                && (StateMachine.CurrentState != EntryFlowStateEnum.ShowPair))
            {
                this.Buttons.Add(this.CreateNextButton(Alignment.Right));
            }

            ConfigureCancelButton(true);
            // ShowReboot has to exist before the charging button is created, because the factory
            // receives the command at that point.
            ShowReboot = new MvxCommand(() => 
            {
                NavigationHelper.ShowViewModel<EntryFlowRebootVideoOptionsViewModel>();
            });
            ChargingButton = ButtonViewModelFactory.CreateButton("icon_status_default_s", "Show me", ShowReboot, ColorStyles.Light);
            // The Button1 style gets the brand colour as its text colour and is then assigned to
            // the charging button's label.
            var fontstyle = SharedThemeManager.LightTheme.FontStyles.Button1;
            fontstyle.TextColor = SharedThemeManager.LightTheme.Brand;
            this.ChargingButton.Label.FontStyle = fontstyle;
        }

        /// <summary>
        /// Hook up to pairing changes to advance in the state machine
        /// </summary>
        protected override void AttachEventHandlers()
        {
            base.AttachEventHandlers();
            Mvx.GetSingleton<IPairingProvider>().OnPairingChanged += Provider_OnPairingChanged;
        }

        protected override void DetachEventHandlers()
        {
            Mvx.GetSingleton<IPairingProvider>().OnPairingChanged -= Provider_OnPairingChanged;
            base.DetachEventHandlers();
        }

        /// <summary>
        /// Any pairing configuration other than None advances the flow with Next. The event
        /// arguments are not used; the provider's Configuration is read again instead.
        /// </summary>
        void Provider_OnPairingChanged(object sender, EventArgs e)
        {
            if (Mvx.GetSingleton<IPairingProvider>().Configuration != Model.PairingConfiguration.None)
            {
                StateMachine.OnEvent(EntryFlowEventEnum.Next, this);
            }
        }

        /// <summary>
        /// Gets or sets the Charging Button
        /// </summary>
        public ButtonViewModel ChargingButton
        {
            get
            {
                return this.chargingButton;
            }

            set
            {
                this.chargingButton = value;
            }
        }

        public MvxCommand ShowReboot
        {
            get;
            private set;
        }

        /// <summary>
        /// SetProperty stores the value and notifies only when it differs.
        /// </summary>
        public bool RebootPresentationVisible
        {
            get
            {
                return rebootPresentationVisible;
            }
            set
            {
                SetProperty(ref rebootPresentationVisible, value);
            }
        }

        /// <summary>
        /// This label property and the label and icon properties below build a new instance on
        /// every read.
        /// </summary>
        public LabelViewModel TitleLabelModel
        {
            get { return new LabelViewModel { Text = Resources.Strings.GCHeaderPairingYour.ToUpper(), FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft }; }
        }

        public LabelViewModel CheckListItem1LabelModel
        {
            get { return new LabelViewModel { Text = Resources.Strings.GCWelcomeIOSBodyGoToSettings, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered }; }
        }
        public LabelViewModel CheckListItem2LabelModel
        {
            get { return new LabelViewModel { Text = Resources.Strings.GCWelcomeIOSBodyGoToGeneral, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered }; }
        }
        public LabelViewModel CheckListItem3LabelModel
        {
            get { return new LabelViewModel { Text = Resources.Strings.GCWelcomeIOSBodyReboot, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered }; }
        }
        public LabelViewModel CheckListItem4LabelModel
        {
            get { return new LabelViewModel { Text = Resources.Strings.GCWelcomeIOSBodyChooseYourHI, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered }; }
        }
        public LabelViewModel CheckListItem5LabelModel
        {
            get { return new LabelViewModel { Text = Resources.Strings.GCWelcomeIOSBodyLeaveSettings, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered }; }
        }

        public IconViewModel CheckListItem1IconViewModel { get { return new IconViewModel { IconName = "icon_ios_settings_s", NormalColor = PelnoDor.Empty}; } }
        public IconViewModel CheckListItem2IconViewModel { get { return new IconViewModel { IconName = "icon_list_s", NormalColor = SharedThemeManager.LightTheme.BackgroundDialog2 }; } }
        public IconViewModel CheckListItem3IconViewModel { get { return new IconViewModel { IconName = "con_hearingaid_left_s", NormalColor = SharedThemeManager.LightTheme.BackgroundDialog2 }; } }
        public IconViewModel CheckListItem4IconViewModel { get { return new IconViewModel { IconName = "icon_dot_check_default_s", NormalColor = SharedThemeManager.LightTheme.BackgroundDialog2 }; } }
        public IconViewModel CheckListItem5IconViewModel { get { return new IconViewModel { IconName = "brand_logo", NormalColor = PelnoDor.Empty }; } }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Hides the wizard step indicator on this screen.
        /// </summary>
        protected override void SetupHeaderAndFooter()
        {
            HeaderTitle = Resources.Strings.GCTitle;
            WizardStatus.ShowView = false;
        }

        /// <summary>
        /// Only a resume with no hearing instruments paired at OS level shows the no-paired message
        /// and the retry button; other app-state changes are ignored.
        /// </summary>
        protected override void StateMachine_AppStateChanged(object sender, bool hasResumed)
        {
            if (hasResumed && !ConnectionManager.AnyHearingInstrumentsPairedAtOSLevel())
            {
                UpdateStatusText(Resources.Strings.GCErrorMsgNoPairedHi);
                ConfigureRetryButton(true);
            }
        }

        /// <summary>
        /// The passed state is not used. After the wait, BleManager.State is read again, and the
        /// flow advances with Auto only if Bluetooth is on and instruments are paired at OS level.
        /// Example: Bluetooth toggled off and back on within one second starts one wait, the later
        /// change is ignored, and a single check then runs.
        /// </summary>
        protected override async void OnBleManagerStateChanged(BLE.BLEState state)
        {
            if (StateMachine.CurrentState == EntryFlowStateEnum.ShowPair)
            {
                return;//ignore OnBleManagerStateChanged if we are in pairing view
            }
            if (isNavigating == true)
            {
                return;//Already starting the process of advancing to discover so no reason to proceed
            }

            isNavigating = true;//start process of advancing to entry flow so ignore any more OnBleManagerStateChanged calls
            await WaitForHIToSettle();
            if (BleManager.State == BLE.BLEState.PoweredOn && ConnectionManager.AnyHearingInstrumentsPairedAtOSLevel())
            {
                this.StateMachine.OnEvent(EntryFlowEventEnum.Auto, this);		
            }

            isNavigating = false;
        }

        /// <summary>
        /// A fixed one-second pause before the Bluetooth and pairing checks.
        /// </summary>
        private async Task WaitForHIToSettle()
        {
            await Task.Delay(1000);
        }

        #endregion
    }
}
