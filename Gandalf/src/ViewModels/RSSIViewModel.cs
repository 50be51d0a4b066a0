using System;
using System.ComponentModel;

using Common;

using Model;
namespace Gandalf.ViewModels
{

    using LabelViewModel = Gandalf.ViewModels.Common.LabelViewModel;

    /// <summary>
    /// <para>This class provides the RSSI model for the RSSI view</para>
    /// </summary>
    public class RSSIViewModel : MvvmCross.Core.ViewModels.MvxViewModel, IDisposable

    {
        #region Fields
        /// <summary>
        /// Instance of Hearing Model
        /// </summary>
        private IHearingModel _HearingModel;

        
        /// <summary>
        /// Instance of Hearing System
        /// </summary>
        internal IHearingSystem _HearingSystem;

        /// <summary>
        /// Left Hearing Instrument
        /// </summary>
        public IHearingInstrument HiLeft;

        /// <summary>
        /// Right Hearing Instrument
        /// </summary>
        public IHearingInstrument HiRight;

        /// Private member variables for the properties.
        private LabelViewModel _Header;
        private LabelViewModel _SubHeader;
        private LabelViewModel _LeftRSSILabel;
        private LabelViewModel _RightRSSILabel;
        private double _LeftRSSILevelValue;
        private double _RightRSSILevelValue;
        private PelnoDor _LeftProgressBarTintColor;
        private PelnoDor _RightProgressBarTintColor;
        private bool _isLeftRSSVisible;
        private bool _isRightRSSVisible;
        private Timer _DemoRSSITimer;
        #endregion

        /// <summary>
        /// Timer value for simulated RSS
        /// </summary>
        public const double DemoTimerValue = 1;
        #region Properties

        /// <summary>
        /// RSSI header label (top left)
        /// </summary>
        public LabelViewModel Header
        {
            get { return _Header; }

            private set
            {
                // Has the value changed?
                if (value != _Header)
                {
                    _Header = value;

                    // Notify the translation update
                    RaisePropertyChanged(() => Header);
                }
            }
        }

        /// <summary>
        /// RSSI sub header label (under header)
        /// </summary>
        public LabelViewModel SubHeader
        {
            get { return _SubHeader; }

            private set
            {
                // Has the value changed?
                if (value != _SubHeader)
                {
                    _SubHeader = value;

                    // Notify the translation update
                    RaisePropertyChanged(() => SubHeader);
                }
            }
        }

        /// <summary>
        /// Label for RSSI bars (left)
        /// </summary>
        public LabelViewModel LeftRSSILabel
        {
            get { return _LeftRSSILabel; }

            private set
            {
                // Has the value changed?
                if (value != _LeftRSSILabel)
                {
                    _LeftRSSILabel = value;

                    // Notify the translation update
                    RaisePropertyChanged(() => LeftRSSILabel);
                }
            }
        }

        /// <summary>
        /// Label for RSSI bars (Right)
        /// </summary>
        public LabelViewModel RightRSSILabel
        {
            get { return _RightRSSILabel; }

            private set
            {
                // Has the value changed?
                if (value != _RightRSSILabel)
                {
                    _RightRSSILabel = value;

                    // Notify the translation update
                    RaisePropertyChanged(() => RightRSSILabel);
                }
            }
        }

        /// <summary>
        /// Success label model
        /// </summary>
        private LabelViewModel SuccessLabelModel { get; set; }

        /// <summary>
        /// Fail label model
        /// </summary>
        private LabelViewModel FailureLabelModel { get; set; }

        /// <summary>
        /// RSS left bar level value (0-100%)
        /// </summary>
        public double LeftRSSILevelValue
        {
            get { return _LeftRSSILevelValue; }

            set
            {
                // Stores a fraction, not a percent: setting 75 makes the getter return 0.75.
                // Reading the value back and assigning it again divides by 100 a second time.
                double _value = value/100;

                // Has the value changed?
                if (Math.Abs(_value - _LeftRSSILevelValue) > double.Epsilon)
                {
                    _LeftRSSILevelValue = _value;

                    // Notify the translation update
                    RaisePropertyChanged(() => LeftRSSILevelValue);
                }
            }
        }
        /// <summary>
        /// RSS right bar level value (0-100%)
        /// </summary>
        public double RightRSSILevelValue
        {
            get { return _RightRSSILevelValue; }

            set
            {
                // Same scaling as the left bar: the percent passed in is stored as a fraction from
                // 0 to 1, so the getter does not return what was set.
                double _value = value / 100;

                // Has the value changed?
                if (Math.Abs(_value - _RightRSSILevelValue) > double.Epsilon)
                {
                    _RightRSSILevelValue = _value;

                    // Notify the translation update
                    RaisePropertyChanged(() => RightRSSILevelValue);
                }
            }
        }

        #region Color Properties

        /// <summary>
        /// Color to set labels to success
        /// </summary>
        public PelnoDor SuccessColor
        {
            get { return SharedThemeManager.LightTheme.BrandAlternate; }
        }

        /// <summary>
        /// Font styles for success and failure labels
        /// </summary>
        private FontStyle SuccessLabelFontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonLeft;

        private FontStyle FailureLabelFontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonLeft;

        /// <summary>
        /// Color to set labels to Failure
        /// </summary>
        public PelnoDor FailureColor
        {
            get { return SharedThemeManager.LightTheme.Element; }
        }
        /// <summary>
        /// Background color
        /// </summary>
        public PelnoDor HeaderBackgroundColor
        {
            get { return SharedThemeManager.LightTheme.BackgroundDialog; }
        }

        /// <summary>
        /// Tint color of the left progress bar
        /// </summary>
        public PelnoDor LeftProgressBarTintColor
        {
            get { return _LeftProgressBarTintColor; }
            set
            {
                if (value != _LeftProgressBarTintColor)
                {
                    _LeftProgressBarTintColor = value;
                    RaisePropertyChanged(() => LeftProgressBarTintColor);
                }
            }
        }

        /// <summary>
        /// Tint color of the right progress bar
        /// </summary>
        public PelnoDor RightProgressBarTintColor
        {
            get { return _RightProgressBarTintColor; }

            set
            {
                if (value != _RightProgressBarTintColor)
                {
                    _RightProgressBarTintColor = value;
                    RaisePropertyChanged(() => RightProgressBarTintColor);
                }
            }
        }
        #endregion

        /// <summary>
        /// Property deciding whether the Left RSS bar is visible or not - used for unilateral and monaural
        /// </summary>
        public bool IsLeftRSSVisible
        {
            get { return _isLeftRSSVisible; }

            set 
            {
                SetProperty(ref _isLeftRSSVisible, value, "IsLeftRSSVisible");    
            }
        }
        /// <summary>
        /// Property deciding whether the Right RSS bar is visible or not - used for unilateral and monaural
        /// </summary>
        public bool IsRightRSSVisible
        {
            get { return _isRightRSSVisible; }

            set
            {
                SetProperty(ref _isRightRSSVisible, value, "IsRightRSSVisible");
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handler for RSSI was updated
        /// </summary>
        public event EventHandler RSSIWasUpdated;

        #endregion
        /// <summary>
        /// Constructor
        /// </summary>
        public RSSIViewModel(IHearingModel hearingModel)
        {
            // Changes the TextColor of the style object taken from the theme.
            // SuccessLabelFontStyle was read from the same SmartButtonLeft member, so if FontStyle
            // is a reference type, both label styles share this colour.
            FailureLabelFontStyle.TextColor = FailureColor;

            Header = new LabelViewModel
            {
                Text = Resources.Strings.FinderSignalStrengthLabel.ToUpper(),
                FontStyle = SharedThemeManager.LightTheme.FontStyles.Button1
            };
            SubHeader = new LabelViewModel
            {
                Text = Resources.Strings.FinderSignalBarsBody,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft
            };
            SuccessLabelModel = new LabelViewModel { Text = "", FontStyle = SuccessLabelFontStyle};
            FailureLabelModel = new LabelViewModel { Text = "", FontStyle = FailureLabelFontStyle };
            // Unilateral labels
            LeftRSSILabel = new LabelViewModel { Text = Resources.Strings.FinderSignalStrengthBarLabelLeft, FontStyle= SuccessLabelFontStyle };
            RightRSSILabel = new LabelViewModel { Text = Resources.Strings.FinderSignalStrengthBarLabelRight, FontStyle = SuccessLabelFontStyle };

            // Set initial RSS to zero for both channels
            LeftRSSILevelValue = 0;
            RightRSSILevelValue = 0;
            // Assigns the backing fields directly, so no change notification is raised before the
            // view is bound.
            _LeftProgressBarTintColor = this.SuccessColor;
            _RightProgressBarTintColor = this.SuccessColor;

            // Save hearing model
            _HearingModel = hearingModel;

            // Check to see if demo mode is turned on
            this.CheckDemoMode();

            // Handle changes to system
            this._HearingModel.CurrentHearingSystemChanged += this.HearingSystemChanged;

            // Attach to current system
            this.AttachToHearingSystem(this._HearingModel.CurrentHearingSystem);

            // If not in demo mode, check the HI state to see whether we want to start of with an error icon/state. Gandalf-334 hot fix
            if (!_HearingModel.DemoMode)
            {
                // Relies on the declaration order of HearingInstrumentState: every state declared
                // before RSSIOk counts as a failure here. Reordering the enum changes which
                // instruments start out tinted as failed.
                if (this.HiLeft.State < HearingInstrumentState.Connected)
                {
                    // Goes through the property setter, so a notification is raised only if the
                    // colour differs from SuccessColor set above.
                    LeftProgressBarTintColor = this.FailureColor;
                }

                if (this.HiRight.State < HearingInstrumentState.Connected)
                {
                    RightProgressBarTintColor = this.FailureColor;
                }
            }

            // Handle horizontal indicator and labels for monaural
            switch (_HearingSystem.GetHearingSystemConfiguration())
            {
                // A monaural fitting shows only the right bar, and a unilateral fitting shows only
                // the left bar. Any other configuration leaves both flags at their default of
                // false.
                case HearingSystemConfiguration.MonauralRight:
                    IsRightRSSVisible = true;
                    IsLeftRSSVisible = false;
                    break;

                case HearingSystemConfiguration.MonauralLeft:
                    IsRightRSSVisible = false;
                    IsLeftRSSVisible = true;
                    break;

                // A binaural fitting shows both bars.
                case HearingSystemConfiguration.Binaural:
                    IsRightRSSVisible = true;
                    IsLeftRSSVisible = true;

                    break;
            }
        }

        #region Event Handlers

        /// <summary>
        /// Attach the event handlers to a newly assigned hearing system.
        /// </summary>
        /// <param name="newHearingSystem">
        /// The new hearing system.
        /// </param>
        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            // Store new hearing system
            this._HearingSystem = newHearingSystem;
            // The new system must not be null. Both instruments are dereferenced straight away
            // when the handlers are attached.
            this.HiLeft = this._HearingSystem.HILeft;
            this.HiRight = this._HearingSystem.HIRight;

            // Attach event handlers
            this.HiLeft.PropertyChanged += this.HiPropertyChanged;
            this.HiRight.PropertyChanged += this.HiPropertyChanged;

            // Each side has its own RSSI handler, because RSSIUpdatedEventArgs carries no side.
            // The property-changed handler is shared and reads the side from the sender.
            this.HiLeft.RSSIUpdated += this.LeftRSSI_Updated;
            this.HiRight.RSSIUpdated += this.RightRSSI_Updated;
            // Signal complete update
            this.RaiseAllPropertiesChanged();
            
        }
        /// <summary>
        /// Handler for a change of the current hearing system.
        /// </summary>
        private void HearingSystemChanged(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
        {
            // Detach must run before attach so the view model never stays subscribed to
            // instruments of a system it no longer shows. DetachFromHearingSystem returns
            // early when the old system is null.
            this.DetachFromHearingSystem(oldHearingSystem);
            this.AttachToHearingSystem(newHearingSystem);
        }

        /// <summary>
        /// Detach the event handlers from an old hearing system.
        /// </summary>
        /// <param name="oldHearingSystem">
        /// The old hearing system.
        /// </param>
        private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            if (oldHearingSystem == null)
            {
                return;
            }

            // Detach handlers from old hearing system
            oldHearingSystem.HILeft.PropertyChanged -= this.HiPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= this.HiPropertyChanged;
            oldHearingSystem.HILeft.RSSIUpdated -= this.LeftRSSI_Updated;
            oldHearingSystem.HIRight.RSSIUpdated -= this.RightRSSI_Updated;
        }

        /// <summary>
        /// Event handler for properties changed on Hearing Model.
        /// </summary>
        /// <param name="sender"> Sender of the event. </param>
        /// <param name="e"> List of event arguments. </param>
        private void HearingModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Demo mode changed
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => _HearingModel.DemoMode))
            {
                // Checks to see if something is wrong with HI state - to set purple UI
                SomethingSeemsWrongWithHI(this.HiLeft);
                // The colour check runs before CheckDemoMode, so both bars are re-tinted before
                // the demo timer starts or stops.
                SomethingSeemsWrongWithHI(this.HiRight);
                this.CheckDemoMode();
            }
        }

        /// <summary>
        /// Event handler for properties changed on Hearing Instruments.
        /// </summary>
        /// <param name="sender"> Sender of the event. </param>
        /// <param name="e"> List of event arguments. </param>
        private void HiPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Determine hearing instrument
            var iHearingInstrument = sender as IHearingInstrument;

            // Checks to see if something is wrong with HI state - to set purple UI - to be used if device is not connected anymore
            SomethingSeemsWrongWithHI(iHearingInstrument);
           
        }

        // Handlers called when RSSI is updated
        private void LeftRSSI_Updated(object sender, RSSIUpdatedEventArgs e)
        {
            // CurrentValuePercent is expected on the 0 to 100 scale, since the level setter
            // divides by 100.
            RSSIInfo info = e.RSSIInfo;
            LeftRSSILevelValue = info.CurrentValuePercent;
           
        }
        private void RightRSSI_Updated(object sender, RSSIUpdatedEventArgs e)
        {
            RSSIInfo info = e.RSSIInfo;
            RightRSSILevelValue = info.CurrentValuePercent;

        }
        #endregion

        /// <summary>
        /// Check wheter the HI is in error state
        /// </summary>
        /// <param name="hi"></param>
        public bool SomethingSeemsWrongWithHI(IHearingInstrument hi)
        {
            //if we aren't in the these two states
            var somethingSeemsWrong = hi.State != HearingInstrumentState.Paired &&
                hi.State != HearingInstrumentState.Connected;

            // Update color
            if (somethingSeemsWrong)
            {
                // Anything not reported as Left is treated as the right side.
                if (hi.Side == HearingInstrumentSide.Left)
                {
                    LeftProgressBarTintColor = FailureColor;
                    FailureLabelModel.Text = LeftRSSILabel.Text;
                }
                else
                {
                    RightProgressBarTintColor = FailureColor;
                    FailureLabelModel.Text = RightRSSILabel.Text;
                }
            }
            else
            {
                if (hi.Side == HearingInstrumentSide.Left)
                {
                    LeftProgressBarTintColor = SuccessColor;
                    SuccessLabelModel.Text = LeftRSSILabel.Text;
                }
                else
                {
                    RightProgressBarTintColor = SuccessColor;
                    SuccessLabelModel.Text = RightRSSILabel.Text;
                }
            }

            // Raised on every call, whether or not the colour changed, so listeners can refresh
            // the label models.
            RSSIWasUpdated.Raise(this, EventArgs.Empty);
            return somethingSeemsWrong;

        }

        /// <summary>
        /// Generate the rssi values of the my hearing - HI found on screen
        /// </summary>
        private void GenerateRandomRssiValues()
        {
            // Only connected instruments get a simulated value. The others keep their last
            // level.
            var connectedHis = _HearingSystem.GetPairedHearingInstruments();
            foreach (var hi in connectedHis)
            {
                //check to see if the HI is detected
                if (hi.State == HearingInstrumentState.Connected)
                    {
                        // A new Random is created for each instrument on each tick. Instances
                        // created within the same clock tick can share a seed, so left and right
                        // may get the same value.
                        var rand = new Random();
                        // The upper bound is exclusive, so values run from 0 to 100 inclusive and
                        // become 0.00 to 1.00 after the setter scales them.
                        int i = rand.Next(0, 101);
                        if (hi.Side == HearingInstrumentSide.Left)
                        {
                            // Only Left goes to the left bar. Every other side value goes to the
                            // right bar.
                            LeftRSSILevelValue = i;
                        }
                        else
                        {
                            RightRSSILevelValue = i;                        
                        }
                           
                    }
            }
        }


        /// <summary>
        /// Check whether demo mode is allowed and change behavior accordingly
        /// </summary>
        private void CheckDemoMode()
        {
            // If demo mode is enabled
            if (_HearingModel.DemoMode)
            {
                // Start the timer
                DemoRSSITimerStart();
            }
            else
            {
                // Otherwise stop the timer if it is running
                if (_DemoRSSITimer != null && _DemoRSSITimer.TimerRunning)
                {
                    DemoRSSITimerStop();
                }
            }
        }

        /// <summary>
        /// Start the RSSI demo timer
        /// </summary>
        private void DemoRSSITimerStart()
        {
            // Create the timer if necessary
            if (_DemoRSSITimer == null)
            {
                // DemoTimerValue is in seconds: 1 × 1000 = 1000 ms, so one simulated update per
                // second.
                _DemoRSSITimer = new Timer(TimeSpan.FromMilliseconds(DemoTimerValue * 1000));
                // The handler is attached only when the timer is created. Because the stop method
                // clears the field, every restart of demo mode builds a new timer with a single
                // subscription.
                _DemoRSSITimer.timerExpired += DemoRSSITimerTimedOut;
            }

            // If the timer is not already running
            if (!_DemoRSSITimer.TimerRunning)
            {
                // Start the timer
                _DemoRSSITimer.StartTimer();
            }
        }

        /// <summary>
        /// Stop the RSSI demo timer
        /// </summary>
        private void DemoRSSITimerStop()
        {
            if (_DemoRSSITimer != null)
            {
                _DemoRSSITimer.StopTimer();
                // Setting the field to null forces the next start to create a new timer. This is
                // also what allows the null check in CheckDemoMode and in the start method.
                _DemoRSSITimer = null;
            }
        }

        /// <summary>
        /// Timer callback function for Demo RSSI timer
        /// </summary>
        private void DemoRSSITimerTimedOut(object sender, EventArgs e)
        {

            GenerateRandomRssiValues();
            // Re-arms the timer after each expiry, so the timer keeps firing until it is stopped.
            // The values are generated before the restart.
            _DemoRSSITimer.Restart();
        }

        private bool inScreenShotMode;


        // used to mock left and right bur values in the doco
        public bool InScreenShotMode
        {
            get { return inScreenShotMode; }
            set
            {
                // Turning this mode off does not restart the timer.
                inScreenShotMode = value;
                if (inScreenShotMode)
                {
                    // The demo timer is dereferenced without a null check. It is created only once
                    // demo mode has started and is set to null again by DemoRSSITimerStop.
                    _DemoRSSITimer.StopTimer();
                    // These setters divide by 100, so the bars show 0.2 and 0.8.
                    LeftRSSILevelValue = 20;
                    RightRSSILevelValue = 80;
                }
            }
        }
        #region IDisposable Implementation

        /// <summary>
        /// Dispose of view model
        /// </summary>
        public void Dispose()
        {
            // Suppress finalization.
            GC.SuppressFinalize(this);

            // Clean up
            Dispose(true);
        }

        /// <summary>
        /// Cleanup helper method
        /// </summary>
        /// <param name="disposing">
        /// True if the parent method is disposing, otherwise false
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Detach runs before the fields are cleared, because it needs the current system
                // to unsubscribe the instrument handlers. The null check inside detach covers a
                // view model that has already been disposed.
                DetachFromHearingSystem(_HearingSystem);
                DemoRSSITimerStop();
                if (_HearingModel != null)
                {
                    _HearingModel.CurrentHearingSystemChanged -= this.HearingSystemChanged;
                }

                // Cleared only after the handlers have been detached. Clearing them earlier would
                // leave the subscriptions unreachable for removal.
                HiLeft = null;
                HiRight = null;
                _HearingSystem = null;
                _HearingModel = null;
            }
        }
        /// <summary>
        /// Destructor
        /// </summary>
        ~RSSIViewModel()
        {
            // The finalizer passes false, so no instrument handlers are touched or timers stopped
            // during finalization.
            Dispose(false);
        }
        #endregion
    }
}
