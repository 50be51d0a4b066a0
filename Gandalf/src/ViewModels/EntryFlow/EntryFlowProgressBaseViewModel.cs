/*
 * Keeps the shared progress part of the connecting screens in step with the connection manager.
 * Discover-progress callbacks update the progress bar and its text and then refresh both device
 * statuses, while idle-discover callbacks only refresh. While the manager is initialising or
 * undecided, a refresh shows both sides as connecting. Otherwise it works out each side's status
 * from the hearing system configuration and from which sides discovery found missing. Subclasses
 * adjust this through the ConnectionStatusForDiscovery and ConfigureDimConnectionLines hooks.
 */
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.EntryFlow.Elements;
using Gandalf.ViewModels.EntryFlow.StateMachine;

namespace Gandalf.ViewModels.EntryFlow
{
    public class EntryFlowProgressBaseViewModel : EntryFlowViewModel
    {
        /// <summary>
        /// Holds the latest discover progress; ConnectionStatusForDiscovery overrides in subclasses
        /// can read it.
        /// </summary>
        protected HearingSystemDiscoverProgress HearingSystemDiscoverProgress { get; } = new HearingSystemDiscoverProgress();

        /// <summary>
        /// A single label instance per view model, used as the initial progress text and as the
        /// blank label that subclasses return.
        /// </summary>
        readonly protected LabelViewModel EmptyText = new LabelViewModel() { Text = "", FontStyle = SharedThemeManager.LightTheme.FontStyles.CardTitle1Active };

        /// <summary>
        /// ProgressTextLabelModel starts out as the same object as EmptyText. Until
        /// ProgressTextLabelModel is replaced, the NormalColor set here and any Text written later
        /// by UpdateProgress apply to that shared label.
        /// </summary>
        public EntryFlowProgressBaseViewModel()
        {
            ProgressTextLabelModel = EmptyText;
            ProgressTextLabelModel.NormalColor = SharedThemeManager.LightTheme.Element;

            connectionViewModel = new ConnectionProgressViewModel(true);
        }

        /// <summary>
        /// Sets the device statuses from the current discover state as soon as the screen starts.
        /// </summary>
        protected override void OnInit()
        {
            RefreshConnectionBasedOnDiscoverState();
        }

        /// <summary>
        /// Progress is only taken while the idle status is OkCompleteSystem or NotIdle, so progress
        /// arriving after a failure leaves the bar and statuses unchanged. The stored progress is
        /// updated before the refresh because an overridden ConnectionStatusForDiscovery can read
        /// it during the refresh.
        /// </summary>
        protected override void HandleDiscoverProgressChanged(double discoverProgress)
        {
            if (ConnectionManager.DiscoverIdleStatus == Model.ConnectionManagerDiscoverIdleStatus.OkCompleteSystem ||
                ConnectionManager.DiscoverIdleStatus == Model.ConnectionManagerDiscoverIdleStatus.NotIdle)
            {
                HearingSystemDiscoverProgress.UpdateDiscoverProgress(discoverProgress);
                UpdateProgress(HearingSystemDiscoverProgress);
                RefreshConnectionBasedOnDiscoverState();
            }
        }

        protected override void HandleIdleDiscoverState(Model.ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            RefreshConnectionBasedOnDiscoverState();
        }        

        /// <summary>
        /// Computed from the virtual hook on every read and never announced through a change
        /// notification.
        /// </summary>
        public bool DimConnectionLines
        {
            get
            {
                return ConfigureDimConnectionLines();
            }
        }

        protected virtual bool ConfigureDimConnectionLines()
        {
            return false;
        }

        /// <summary>
        /// Raises a change notification only when the whole-percent value actually changes.
        /// </summary>
        private int _progressbar;
        public int Progressbar
        {
            get
            {
                return _progressbar;
            }
            set
            {
                if (value == _progressbar)
                {
                    return;
                }

                _progressbar = value;
                this.RaisePropertyChanged(() => this.Progressbar);
            }
        }

        #region Connectionviewmodel
        protected ConnectionProgressViewModel connectionViewModel;
        /// <summary>
        /// The setter raises no change notification, so a view bound to ConnectionViewModel is not
        /// told about a replacement.
        /// </summary>
        public ConnectionProgressViewModel ConnectionViewModel
        {
            get
            {
                return connectionViewModel;
            }

            set
            {
                connectionViewModel = value;
            }
        }
        #endregion

        private LabelViewModel _progressTextLabelModel;
        public LabelViewModel ProgressTextLabelModel
        {
            get
            {
                return _progressTextLabelModel;
            }

            set
            {
                if (value == _progressTextLabelModel)
                {
                    return;
                }

                _progressTextLabelModel = value;
                this.RaisePropertyChanged(() => this.ProgressTextLabelModel);
            }
        }

        /// <summary>
        /// The double progress is truncated, not rounded: 42.9 becomes 42. The text is written into
        /// the current label object instead of replacing it.
        /// </summary>
        private void UpdateProgress(HearingSystemDiscoverProgress e)
        {
            if (e == null)
                return;
            Progressbar = (int)e.DiscoverProgress;
            ProgressTextLabelModel.Text = e.DiscoverProgressFormatted;
        }

        /// <summary>
        /// Decides one side's status. Expected and missing gives ConnectionFailed, while expected
        /// and present defers to ConnectionStatusForDiscovery. A side that is not expected is
        /// ConnectionFailed only when the configuration is None and both sides are missing;
        /// otherwise it is NotAvailable. Example: MonauralLeft with the right side missing gives
        /// the left side the hook's result and the right side NotAvailable.
        /// </summary>
        private ConnectionStatus ConnectionStatusForProgress(bool expected, bool missing)
        {
            ConnectionStatus status;
            if (expected)
            {
                if (missing)
                {
                    status = ConnectionStatus.ConnectionFailed;

                }
                else
                {
                    status = ConnectionStatusForDiscovery();
                }
            }
            else
            {
                if (ConnectionManager.HearingSystemDescriptor.HearingSystemConfiguration == Model.HearingSystemConfiguration.None &&
                    ConnectionManager.HearingSystemDescriptor.DiscoveredHearingSystemStatus == Model.DiscoveredHearingSystemStatus.IncompleteBothSidesMissing)
                {
                    status = ConnectionStatus.ConnectionFailed;
                }
                else
                {
                    status = ConnectionStatus.NotAvailable;
                }
            }
            return status;
        }

        protected virtual ConnectionStatus ConnectionStatusForDiscovery()
        {
            return ConnectionStatus.ConnectionSucceeded;
        }

        /// <summary>
        /// True while discovery of known or unknown HIs is running, or once discovery is idle with
        /// a complete system.
        /// </summary>
        protected bool HiSystemIsReady()
        {
            return (ConnectionManager.DiscoverState == Model.ConnectionManagerDiscoverState.DiscoverUnknownHIs || 
                ConnectionManager.DiscoverState == Model.ConnectionManagerDiscoverState.DiscoverKnownHIs) ||
                (ConnectionManager.DiscoverState == Model.ConnectionManagerDiscoverState.Idle && ConnectionManager.DiscoverIdleStatus == Model.ConnectionManagerDiscoverIdleStatus.OkCompleteSystem);
        }

        private void RefreshConnectionBasedOnDiscoverState()
        {
			// The status update runs inside ExceptionHelper.CatchAll. Initialising and Undecided
			// show both sides as connecting; any other discover state computes each side's status.
			Helpers.ExceptionHelper.CatchAll(
                () =>
				{
                     if (ConnectionManager.DiscoverState == Model.ConnectionManagerDiscoverState.Initialising ||
                		ConnectionManager.DiscoverState == Model.ConnectionManagerDiscoverState.Undecided)
            		{
                    	SetupInitialState();
                	}
					else 
					{
                    	UpdateConnectionsStatus();    		
                	}
				});
        }

        private void SetupInitialState()
        {
            connectionViewModel.LeftDeviceProgressViewModel.Status = ConnectionStatus.Connecting;
            connectionViewModel.RightDeviceProgressViewModel.Status = ConnectionStatus.Connecting;
        }

        /// <summary>
        /// A side is expected when the configuration is its own monaural side or Binaural. It is
        /// missing when discovery reports that side or both sides missing. Example: Binaural with
        /// IncompleteLeftSideMissing marks the left side failed and sends the right side to the
        /// discovery hook.
        /// </summary>
        private void UpdateConnectionsStatus()
        {
            SetStatusForDeviceModel(ConnectionManager.HearingSystemDescriptor.HearingSystemConfiguration == Model.HearingSystemConfiguration.MonauralLeft || ConnectionManager.HearingSystemDescriptor.HearingSystemConfiguration == Model.HearingSystemConfiguration.Binaural,
                ConnectionManager.HearingSystemDescriptor.DiscoveredHearingSystemStatus == Model.DiscoveredHearingSystemStatus.IncompleteLeftSideMissing
                || ConnectionManager.HearingSystemDescriptor.DiscoveredHearingSystemStatus == Model.DiscoveredHearingSystemStatus.IncompleteBothSidesMissing || HiFailed()
                , ConnectionSide.Left);
            SetStatusForDeviceModel(ConnectionManager.HearingSystemDescriptor.HearingSystemConfiguration == Model.HearingSystemConfiguration.MonauralRight || ConnectionManager.HearingSystemDescriptor.HearingSystemConfiguration == Model.HearingSystemConfiguration.Binaural,
                ConnectionManager.HearingSystemDescriptor.DiscoveredHearingSystemStatus == Model.DiscoveredHearingSystemStatus.IncompleteRightSideMissing
                || ConnectionManager.HearingSystemDescriptor.DiscoveredHearingSystemStatus == Model.DiscoveredHearingSystemStatus.IncompleteBothSidesMissing || HiFailed()
                , ConnectionSide.Right);
        }

        /// <summary>
        /// True when both sides are missing and the idle status is a failure, that is, neither
        /// OkCompleteSystem nor NotIdle.
        /// </summary>
        private bool HiFailed()
        {
            return ConnectionManager.HearingSystemDescriptor.DiscoveredHearingSystemStatus == Model.DiscoveredHearingSystemStatus.IncompleteBothSidesMissing
                   && (ConnectionManager.DiscoverIdleStatus != Model.ConnectionManagerDiscoverIdleStatus.OkCompleteSystem && ConnectionManager.DiscoverIdleStatus != Model.ConnectionManagerDiscoverIdleStatus.NotIdle);
        }

        /// <summary>
        /// Writes the computed status to the left or right device view; any side value other than
        /// Left goes to the right view.
        /// </summary>
        private void SetStatusForDeviceModel(bool expected, bool missing, ConnectionSide side)
        {
            var status = ConnectionStatusForProgress(expected, missing);
            if (side == ConnectionSide.Left)
            {
                connectionViewModel.LeftDeviceProgressViewModel.Status = status;
            }
            else
            {
                connectionViewModel.RightDeviceProgressViewModel.Status = status;
            }
        }
    }
}
