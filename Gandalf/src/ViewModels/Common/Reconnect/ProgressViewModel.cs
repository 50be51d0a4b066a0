/*
 * Shows the reconnection progress of the hearing instrument on one side, selected by ProgressSide.
 * It listens to the connection manager's discovery state, to swaps of the current hearing system,
 * and to property changes on that system and its two instruments. Those events update the progress
 * value, the icon name and colour, and the failure or normal tint colours. The view model raises
 * ReconnectIsInitiated when the tracked side moves to Connected, and ReconnectHasFinished when
 * discovery goes idle or the whole system is connected. SomethingSeemsWrongWithHI is the single
 * place that decides the failure colouring, and nearly every handler ends by calling it.
 */
using Common;
using Model;
using MvvmCross.Platform;
using System;
using System.Linq.Expressions;

namespace Gandalf.ViewModels.Common.Reconnect
{
    public class ProgressViewModel : MvvmCross.Core.ViewModels.MvxViewModel
    {
        private Model.IHearingModel hearingModel;
        internal IHearingSystem hearingSystem;
        /// <summary>
        /// These hold the current system's two instruments, captured in AttachToHearingSystem.
        /// </summary>
        public IHearingInstrument HiLeft;
        public IHearingInstrument HiRight;
        private double _ProgressValue;

        private ConnectionManagerDiscoverState _ProgressDiscoverState;

        private ConnectionManagerDiscoverIdleStatus _ProgressIdleStatus;

        private PelnoDor _ProgressBarTintColor;
        private PelnoDor _ProgressBarTrackTintColor;
        private PelnoDor _HiImageIconColor;
        private ConnectionStatusViewModel ownerModel;

        public double ProgressValue
        {
            get { return _ProgressValue; }
            set
            {
                // Because the tolerance is double.Epsilon, any real difference counts as a change.
                // Setting the same value again raises nothing.
                if (Math.Abs(value - _ProgressValue) > double.Epsilon)
                {
                    _ProgressValue = value;
                    RaisePropertyChanged(() => ProgressValue);
                }
            }
        }
        private HearingInstrumentSide _ProgressSide;
        /// <summary>
        /// Setting the side also shows that side's instrument icon.
        /// </summary>
        public HearingInstrumentSide ProgressSide
        {
            get { return _ProgressSide; }
            set
            {
                // No property change is raised for the side itself; only the icon name is updated.
                _ProgressSide = value;
                Icon.IconName = value == HearingInstrumentSide.Left ? "con_hearingaid_left_m" : "con_hearingaid_right_m";
            }
        }

        public ConnectionManagerDiscoverState ProgressDiscoverState
        {
            get { return _ProgressDiscoverState; }
            set
            {
                if (value != _ProgressDiscoverState)
                {
                    _ProgressDiscoverState = value;
                    RaisePropertyChanged("ProgressDiscoverState");
                }
            }
        }

        public ConnectionManagerDiscoverIdleStatus ProgressIdleStatus
        {
            get { return _ProgressIdleStatus; }
            set
            {
                if (value != _ProgressIdleStatus)
                {
                    _ProgressIdleStatus = value;
                    RaisePropertyChanged("ProgressIdleStatus");
                }
            }
        }

        private IConnectionManager _ConnectionManager { get; set; }
        /// <summary>
        /// Icon is already initialised by its property initialiser, so AttachToHearingSystem can
        /// set its name here. Setting ProgressValue to 0.0 matches the default, so it raises no
        /// notification.
        /// </summary>
        public ProgressViewModel(ConnectionStatusViewModel owner)
        {
            ownerModel = owner;
            ProgressValue = 0.0;
            _ConnectionManager = Mvx.GetSingleton<Model.IConnectionManager>();
            ProgressDiscoverState = _ConnectionManager.DiscoverState;
            ProgressIdleStatus = _ConnectionManager.DiscoverIdleStatus;
            _ConnectionManager.DiscoverStateChanged += OnConnectionManagerDiscoverStateChanged;
            hearingModel = MvvmCross.Platform.Mvx.GetSingleton<Model.IHearingModel>();
            // Moves the instrument subscriptions from the old system to the new one, so handlers
            // always watch the current system.
            hearingModel.CurrentHearingSystemChanged += (oldHearingSystem, newHearingSystem) =>
            {
                DetachFromHearingSystem(oldHearingSystem);
                AttachToHearingSystem(newHearingSystem);
            };

            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
            // Writing the backing fields directly starts all three colours in the normal state
            // without raising notifications.
            _HiImageIconColor = SuccessIconColor;
            _ProgressBarTrackTintColor = SuccessIconColor;
            _ProgressBarTintColor = SuccessIconColor;
        }

        ~ProgressViewModel()
        {
            DetachFromHearingSystem(this.hearingSystem);
        }

        /// <summary>
        /// Both instruments are subscribed, and HiPropertyChanged itself filters for the tracked
        /// side.
        /// </summary>
        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            this.hearingSystem = newHearingSystem;

            HiLeft = hearingSystem.HILeft;
            HiRight = hearingSystem.HIRight;

            // The icon is chosen from whatever ProgressSide is at this moment, which is the enum
            // default until the side is assigned.
            Icon.IconName = ProgressSide == HearingInstrumentSide.Left ? "con_hearingaid_left_m" : "con_hearingaid_right_m";

            hearingSystem.PropertyChanged += HsPropertyChanged;
            HiLeft.PropertyChanged += HiPropertyChanged;
            HiRight.PropertyChanged += HiPropertyChanged;


            this.RaiseAllPropertiesChanged();
        }

        private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            // The instruments are read from the old system again here, rather than from the HiLeft
            // and HiRight fields.
            oldHearingSystem.PropertyChanged -= HsPropertyChanged;
            oldHearingSystem.HILeft.PropertyChanged -= HiPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= HiPropertyChanged;
        }

        public IconViewModel Icon { get; set; } = new IconViewModel();

        public event EventHandler ReconnectIsInitiated;

        public event EventHandler ReconnectHasFinished;

        public PelnoDor ProgressBarTintColor
        {
            get { return _ProgressBarTintColor; }
            set
            {
                if (value != _ProgressBarTintColor)
                {
                    _ProgressBarTintColor = value;
                    RaisePropertyChanged("ProgressBarTintColor");
                }
            }
        }

        public PelnoDor ProgressBarTrackTintColor
        {
            get { return _ProgressBarTrackTintColor; }
            set
            {
                if (value != _ProgressBarTrackTintColor)
                {
                    _ProgressBarTrackTintColor = value;
                    RaisePropertyChanged("ProgressBarTrackTintColor");
                }
            }
        }

        public PelnoDor SuccessIconColor => SharedThemeManager.LightTheme.Element;
        public PelnoDor GreenSuccessIconColor => SharedThemeManager.LightTheme.Success;
        public PelnoDor FailureIconColor => SharedThemeManager.LightTheme.Alert;
        public PelnoDor HiImageIconColor
        {
            get { return _HiImageIconColor; }
            private set
            {
                if (value != _HiImageIconColor)
                {
                    _HiImageIconColor = value;
                    RaisePropertyChanged("HiImageIconColor");
                }
            }
        }

        /// <summary>
        /// Becomes true when the tracked side goes from Paired or Connecting to Connected. It
        /// becomes false when discovery goes idle or the system is fully connected.
        /// </summary>
        private bool IsVisible = false;
        /// <summary>
        /// This is the last State seen for the tracked side, compared against the next state to
        /// detect a transition.
        /// </summary>
        private HearingInstrumentState currentState = HearingInstrumentState.Paired;
        public bool SomethingSeemsWrongWithHI()
        {
            var currentHearingSystem = hearingModel.CurrentHearingSystem;
            var hearingInstrument = currentHearingSystem.GetHearingInstrumentForSide(this.ProgressSide);

            // The operator && binds tighter than ||, so failure means either a visible reconnect
            // whose last state ranks below Connected in enum order, or all four of the remaining
            // conditions together. Those four are: an instrument neither Paired nor in DebugMode,
            // no progress yet, and discovery not ending with OkCompleteSystem.
            if (IsVisible && currentState < HearingInstrumentState.Connected ||
                hearingInstrument.State != HearingInstrumentState.Paired &&
                hearingInstrument.State != HearingInstrumentState.DebugMode &&
                ProgressValue <= 0.0 &&
                this.ProgressIdleStatus != ConnectionManagerDiscoverIdleStatus.OkCompleteSystem)
            {
                // Calling this method also recolours the view, so each call both reports and
                // displays the result.
                HiImageIconColor = FailureIconColor;
                ProgressBarTintColor = FailureIconColor;
                ProgressBarTrackTintColor = FailureIconColor;
                return true;
            }
            else
            {
                HiImageIconColor = SuccessIconColor;
                ProgressBarTintColor = SuccessIconColor;
                ProgressBarTrackTintColor = SuccessIconColor;
                return false;
            }
        }



        private void OnConnectionManagerDiscoverStateChanged(ConnectionManagerDiscoverState discoverState, ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            ProgressDiscoverState = discoverState;
            ProgressIdleStatus = discoverIdleStatus;
            // Any idle status other than NotIdle ends the reconnect, whether it succeeded or not.
            if (ProgressIdleStatus != ConnectionManagerDiscoverIdleStatus.NotIdle)
            {
                IsVisible = false;
                ReconnectHasFinished.Raise(this, EventArgs.Empty);
            }
            SomethingSeemsWrongWithHI();
        }

        void HsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SomethingSeemsWrongWithHI();
        }

        void HiPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var hi = sender as IHearingInstrument;


            // Property names are compared through an expression, so renaming the property cannot
            // silently break the match.
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.State))
            {
                if (hi.Side == ProgressSide)
                {
                    // Only the transition into Connected from Paired or Connecting counts as
                    // starting a reconnect. A repeated Connected report does nothing, because
                    // currentState is already Connected.
                    if ((currentState == HearingInstrumentState.Paired || currentState == HearingInstrumentState.Connecting) && hi.State == HearingInstrumentState.Connected)
                    {
                        Icon.IconName = ProgressSide == HearingInstrumentSide.Left ? "con_hearingaid_left_m" : "con_hearingaid_right_m";
                        Icon.NormalColor = this.SuccessIconColor;
                        IsVisible = true;
                        ReconnectIsInitiated.Raise(this, EventArgs.Empty);
                    }
                    currentState = hi.State;

                }
                // This check runs for a state change on either side, so ReconnectHasFinished can
                // fire after the other instrument's update. In that case the tracked side's icon
                // is left unchanged.
                if (hearingSystem.HearingSystemFullyConnected())
                {
                    IsVisible = false;

                    // Each call also resets the colours. When the first call reports a failure,
                    // the second call runs it again and the failure icon is set.
                    if (hi.Side == this.ProgressSide && !SomethingSeemsWrongWithHI())
                    {
                        Icon.IconName = "icon_dot_check_selected_s";
                        Icon.NormalColor = GreenSuccessIconColor;

                    }
                    else if (hi.Side == this.ProgressSide && SomethingSeemsWrongWithHI())
                    {
                        Icon.IconName = "icon_dot_denei_selected_m";
                        Icon.NormalColor = FailureIconColor;
                    }

                    ReconnectHasFinished.Raise(this, EventArgs.Empty);


                }

            }
            else if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.ConnectingProgress))
            {
                if (hi.Side == ProgressSide)
                {
                    ProgressValue = hi.ConnectingProgress;
                    // Once progress reaches 1.0 the check icon is shown and the method returns
                    // early, skipping the failure evaluation at the end.
                    if (ProgressValue >= 1.0)
                    {
                        Icon.IconName = "icon_dot_check_selected_s";
                        Icon.NormalColor = this.GreenSuccessIconColor;
                        return;
                    }
                }
            }


            // State changes without a full connection, progress below 1.0, and any other property
            // all end up here and re-evaluate the failure colouring.
            SomethingSeemsWrongWithHI();
        }
    }
}
