/*
 * Runs the entry flow from first start through pairing and reboot to a connected hearing system or
 * to demo mode. HandleEvent records the source view model and hands each event to one handler.
 * That handler picks the next state from the current state and the connection manager's status,
 * then calls PerformTransition. SupportingModelTypeForState supplies the view model type for each
 * state. OnResume replays Auto with the last recorded view model. The terminate and demo paths
 * raise TrustedBondClosed and may switch the hearing model to demo mode.
 */
using System;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Platform.Platform;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Localization;
using Plugin.DeviceInfo;
using Gandalf.Extensions;
using Platform = Plugin.DeviceInfo.Abstractions.Platform;


namespace Gandalf.ViewModels.EntryFlow.StateMachine
{
    public class EntryFlowStateMachine: RootStateMachine, IStateMachine<FlowStateEnum, FlowEventEnum>
    {
		Persistence.IPersistenceManager _persistenceManager;
		/// <summary>
		/// Last view model passed to HandleEvent. OnResume sends it along with the Auto event, so
		/// it stays null until the first event arrives.
		/// </summary>
		private StateMachineViewModel currentViewModel;
		Model.IHearingModel _hearingModel;
		Model.IPairingProvider _provider;
		Gandalf.Classes.IPermissionManager _permissionManager;

        /// <summary>
        /// Initializes a new instance of the EntryFlowStateMachine.
        /// </summary>
        /// <param name="model">The model.</param>
        public EntryFlowStateMachine(Action<Type, object> modelInvoker, StateMachineViewModel model, FlowStateEnum currentState, Model.IConnectionManager connectionManager) : base(modelInvoker, model, currentState, connectionManager)
        {
        }

		/// <summary>
		/// Fetches the shared services from the Mvx container. The handlers read these fields
		/// without null checks, so this has to run before HandleEvent.
		/// </summary>
		protected override void Initialize()
		{
			_hearingModel = Mvx.GetSingleton<Model.IHearingModel>();
			_persistenceManager = Mvx.GetSingleton<Persistence.IPersistenceManager> ();
			_provider = Mvx.GetSingleton<Model.IPairingProvider>();
            _permissionManager = Mvx.GetSingleton<Gandalf.Classes.IPermissionManager>();
		}

        /// <summary>
        /// Does nothing while a locked-in instrument is in use. Otherwise, if the flow is on
        /// Welcome or ShowPair and an instrument is already paired at OS level, it fires Auto,
        /// which moves both states to RebootInstructions. It then raises AppStateChanged with true.
        /// </summary>
        public void OnResume()
		{
            if (!Model.ModelPersistenceSettingsExtension.UsesLockedInInstrument(_persistenceManager))
            {
                if ((CurrentState == EntryFlowStateEnum.Welcome || CurrentState == EntryFlowStateEnum.ShowPair) && ConnectionManager.AnyHearingInstrumentsPairedAtOSLevel())
                {   
                    //Moving to next state automatically
                    HandleEvent(EntryFlowEventEnum.Auto, currentViewModel);
                }
                AppStateChanged?.Invoke(this, true);
            }
		}

		public event EventHandler TrustedBondClosed;
        public event EventHandler<bool> AppStateChanged;
      
		#region IStateMachine interface

		public override void HandleEvent(FlowEventEnum evnt, StateMachineViewModel sourceModel)
        {
			// Stored before dispatch so OnResume can replay Auto against the view model that sent
			// the latest event.
			currentViewModel = sourceModel;

			// Exactly one handler runs per event. An event type with no branch, or a handler that
			// returns false for the current state, leaves the flow where it is.
			var handled = false;

			//   -+-+-+-+- Common events
			if (evnt == FlowEventEnum.Initialize) {
				handled = OnInitializeEvent (currentState, sourceModel);
			} else if (evnt == FlowEventEnum.Terminate) {
				handled = OnTerminateEvent (currentState, sourceModel);
			}

			//   -+-+-+-+- Pairing state events
			else if (evnt == EntryFlowEventEnum.Ok) {
				handled = OnOkEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Yes) {
				handled = OnYesEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.No) {
				handled = OnNoEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Cancel) {
				handled = OnCancelEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Prev) {
				handled = OnPrevEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Next) {
				handled = OnNextEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Fail) {
				handled = OnFailEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Retry) {
				handled = OnRetryEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Error) {
				handled = OnErrorEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Auto) {
				handled = OnAutoEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Open) {
				handled = OnOpenEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.DirectMe) {
				handled = OnDirectmeEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Pair) {
				handled = OnPairEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Demo) {
				handled = OnDemoEvent (currentState, sourceModel);
			} else if (evnt == EntryFlowEventEnum.Completed) {
				handled = OnCompletedEvent (currentState, sourceModel);
			} 
			if (!handled) {
			}
		}

		/// <summary>
		/// True only when scanning is configured for discovery and no instrument is paired at OS
		/// level yet. An existing bond skips the scan view.
		/// </summary>
		bool ShouldShowScanningViewModel {
			get {
                return _persistenceManager.UseScanForDiscovery() == true &&
                       !ConnectionManager.AnyHearingInstrumentsPairedAtOSLevel();
			}
		}

		bool OnInitializeEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
			// Checked first, so on Android without location permission every Initialize goes to
			// PermissionRequest, whatever the current state.
			if (CrossDeviceInfo.Current.Platform == Platform.Android && !_permissionManager.LocationPermissionIsGranted)
            {
                PerformTransition(state, EntryFlowStateEnum.PermissionRequest, FlowEventEnum.Initialize, sourceModel);
            }
            else if (ShouldShowScanningViewModel && state == FlowStateEnum.Start)
			{
                // If we already are in discover phase (e.g., after a permission request was granted in Welcome view), navigate accordingly
                if(ConnectionManager.DiscoverySuspended() &&
				   (ConnectionManager.TrustedBondPhase != Model.ConnectionManagerTrustedBondPhase.None ||
                     ConnectionManager.DiscoverIdleStatus == Model.ConnectionManagerDiscoverIdleStatus.OkCompleteSystem))
				{
					// Discovery may be paused with a bond phase already set, or with discovery
					// complete. In that case the flow continues from the bond state rather than
					// scanning again.
					NavigateBasedOnTrustedBond(state, sourceModel);
				}
				else
				{
                    // Otherwise the scan starts from the beginning.
                    PerformTransition(state, EntryFlowStateEnum.PairScanning, FlowEventEnum.Initialize, sourceModel);
				}
			}
			else if (state == EntryFlowStateEnum.PairScanning)
			{
                UpdateEntryFlowStatus(false);
				// Initialize in PairScanning transitions PairScanning to itself.
				PerformTransition(state, EntryFlowStateEnum.PairScanning, FlowEventEnum.Initialize, sourceModel);
			}
			else if (state == FlowStateEnum.Start)
			{
                // Without scanning, Start asks for tracking details until that setting is true.
                // After that, an OS-level bond leads to RebootInstructions and no bond leads to
                // Welcome. Example: scanning off, setting true, instrument paired gives
                // RebootInstructions.
                if (_persistenceManager.GetUserSettingAsBool("settings.entry.flow.usertracking") == false)
                {
                    PerformTransition(state, EntryFlowStateEnum.GetUserTrackingDetails, FlowEventEnum.Initialize, sourceModel);
                }
                else
                {
                    if (ConnectionManager.AnyHearingInstrumentsPairedAtOSLevel())
                    {
                        PerformTransition(state, EntryFlowStateEnum.RebootInstructions, FlowEventEnum.Initialize, sourceModel);
                    }
                    else 
                    {
                        PerformTransition(state, EntryFlowStateEnum.Welcome, FlowEventEnum.Initialize, sourceModel);
                    }
                }

			}
            else if(state == EntryFlowStateEnum.RebootInstructions)
            {
                // Initialize in RebootInstructions makes the same bond-based choice as Next in
                // Welcome.
                NavigateBasedOnTrustedBond(state, sourceModel);
            }
			else
			{
				return false;
			}
			return true;
		}

		bool OnTerminateEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
            // Raised before the state check, so subscribers are told even when the state is not
            // handled and false is returned.
            OnTrustedBondClosed();

            if (state == EntryFlowStateEnum.Connecting || state == EntryFlowStateEnum.Done)
			{
                // The ?. makes a missing descriptor compare unequal to Supported, so it takes the
                // demo branch. A supported system ends the flow with a status update, the next
                // startup view and a close, but only when the source model is Closable.
                if (ConnectionManager.HearingSystemDescriptor?.HearingSystemSupportedStatus == Model.HearingSystemSupportedStatus.Supported)
                {
                    PerformTransition(state, FlowStateEnum.End, FlowEventEnum.Terminate, sourceModel,
                                      () =>
                                      {
                                          if (sourceModel is Closable)
                                          {
                                              UpdateEntryFlowStatus(true);
                                              Mvx.GetSingleton<Managers.IStartupManager>().ShowNextViewIfRequired();
                                              ((Closable)sourceModel).Close();
                                          }
                                      });
                }
                else
                {
                    // Unsupported systems still end the flow, then fall back to demo mode. Demo
                    // mode is set even when the model cannot be closed.
                    PerformTransition(state, FlowStateEnum.End, FlowEventEnum.Terminate, sourceModel,
                                      () =>
                                      {
                                          if (sourceModel is Closable)
                                          {
                                              ((Closable)sourceModel).Close();
                                          }
                                          SetInDemoMode();
                                      });
                }
			}
			else if (state == EntryFlowStateEnum.Welcome || state == EntryFlowStateEnum.PairScanning || state == EntryFlowStateEnum.Compatibility)
			{
                // Leaving from Welcome, scanning or compatibility always lands in demo mode.
                PerformTransition(state, FlowStateEnum.End, FlowEventEnum.Terminate, sourceModel,
                                  () =>
                                  {
                                      if (sourceModel is Closable)
                                      {
                                          ((Closable)sourceModel).Close();
                                      }
                                      SetInDemoMode();
                                  });
			}
			else
			{
				return false;
			}
			return true;
		}


		bool OnOpenEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
			// Open and DirectMe both end the flow from Compatibility, recorded as Next. In any
			// other state they are ignored.
			if (state == EntryFlowStateEnum.Compatibility)
			{
				PerformTransition(state, FlowStateEnum.End, EntryFlowEventEnum.Next, sourceModel);
			}
			else
			{
				return false;
			}
			return true;
		}

        bool OnDemoEvent(FlowStateEnum currentState, StateMachineViewModel sourceModel)
		{
            // Works from any state and always reports handled: it raises TrustedBondClosed, ends
            // the flow and switches to demo mode.
            OnTrustedBondClosed();
            PerformTransition(currentState, FlowStateEnum.End, FlowEventEnum.Terminate, sourceModel,
                              () =>
                              {
                                  if (sourceModel is Closable)
                                  {
                                      ((Closable)sourceModel).Close();
                                  }
                                  SetInDemoMode();
                              });
			return true;
		}

		bool OnPairEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
			// On Android nothing transitions, yet true is still returned, so the event counts as
			// handled.
			if (CrossDeviceInfo.Current.Platform != Platform.Android)
			{
                PerformTransition(state, EntryFlowStateEnum.ShowPair, EntryFlowEventEnum.Pair, sourceModel);
			}
			return true;
		}

		bool OnDirectmeEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
			if (state == EntryFlowStateEnum.Compatibility)
			{
				PerformTransition(state, FlowStateEnum.End, EntryFlowEventEnum.Next, sourceModel);
			}
			else
			{
				return false;
			}
			return true;
		}

		bool OnCompletedEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
            // Completed jumps to Connecting from any state.
            PerformTransition(state, EntryFlowStateEnum.Connecting, EntryFlowEventEnum.Next, sourceModel);
			return true;
		}

		bool OnOkEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
			if (state == EntryFlowStateEnum.Reboot)
			{
			}
			else
			{
				return false;
			}
			return true;
		}

		bool OnYesEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
			return false;
		}

		bool OnNextEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
            // From these three states, an existing OS-level bond skips the scan and goes straight
            // to RebootInstructions, recorded as Initialize. Without a bond, the scan comes next.
            if (state == EntryFlowStateEnum.PairPrepare || state == EntryFlowStateEnum.ShowPair || state == EntryFlowStateEnum.PermissionRequest)
			{
                // If current session already has a bond, skip to reboot
                if (ConnectionManager.AnyHearingInstrumentsPairedAtOSLevel())
                {
                    PerformTransition(state, EntryFlowStateEnum.RebootInstructions, FlowEventEnum.Initialize, sourceModel);
                }
                else
                    PerformTransition(state, EntryFlowStateEnum.PairScanning, EntryFlowEventEnum.Next, sourceModel);
			}

			else if (state == EntryFlowStateEnum.PairScanning)
			{
                // From here each Next moves one step along PairScanning, RebootInstructions,
                // Reboot, Connecting and Done.
                PerformTransition(state, EntryFlowStateEnum.RebootInstructions, EntryFlowEventEnum.Next, sourceModel);
			}

            else if (state == EntryFlowStateEnum.GetUserTrackingDetails)
            {
                // If current session already has a bond, skip to reboot
                if (ConnectionManager.AnyHearingInstrumentsPairedAtOSLevel())
                {
                    // Makes the same choice as the Start branch of OnInitializeEvent once tracking
                    // details have been given.
                    PerformTransition(state, EntryFlowStateEnum.RebootInstructions, FlowEventEnum.Initialize, sourceModel);
                }
                else
                {
                    PerformTransition(state, EntryFlowStateEnum.Welcome, FlowEventEnum.Initialize, sourceModel);
                }
            }

			else if (state == EntryFlowStateEnum.Welcome)
			{
                NavigateBasedOnTrustedBond(state, sourceModel);
			}

			else if (state == EntryFlowStateEnum.RebootInstructions)
        	{
            	PerformTransition(state, EntryFlowStateEnum.Reboot, EntryFlowEventEnum.Next, sourceModel);
			}

			else if (state == EntryFlowStateEnum.Reboot)
			{
				PerformTransition(state, EntryFlowStateEnum.Connecting, EntryFlowEventEnum.Next, sourceModel);
			}

			else if (state == EntryFlowStateEnum.Connecting)
			{
                PerformTransition(state, EntryFlowStateEnum.Done, EntryFlowEventEnum.Next, sourceModel);
			}

			else
			{
				return false;
			}
			return true;
		}

		bool OnPrevEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{

			// Prev walks back from Connecting to Reboot to Prepare to Welcome. Other states ignore
			// it.
			if (state == EntryFlowStateEnum.Prepare)
			{
				PerformTransition(state, EntryFlowStateEnum.Welcome, EntryFlowEventEnum.Prev, sourceModel);
			}

			else if (state == EntryFlowStateEnum.Reboot)
			{
				PerformTransition(state, EntryFlowStateEnum.Prepare, EntryFlowEventEnum.Prev, sourceModel);
			}

			else if (state == EntryFlowStateEnum.Connecting)
			{
				PerformTransition(state, EntryFlowStateEnum.Reboot, EntryFlowEventEnum.Prev, sourceModel);
			}
			else
			{
				return false;
			}
			return true;
		}

		bool OnCancelEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{

			if (state == EntryFlowStateEnum.Prepare)
			{
			}
			else
			{
				return false;
			}
			return true;
		}

		void SetInDemoMode()
		{
			// Fetches the hearing model again instead of relying on the field, sets demo mode,
			// then lets the startup manager show any view still due.
			_hearingModel = Mvx.GetSingleton<Model.IHearingModel> ();
			_hearingModel.DemoMode = true;
			Mvx.GetSingleton<Managers.IStartupManager>().ShowNextViewIfRequired();
		}

		bool OnNoEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
			return false;
		}

		/// <summary>
		/// This always reports the event as handled. Compatibility is shown only for the states and
		/// support statuses listed, those the reboot instructions fail for. HearingSystemDescriptor
		/// is read without a null check, as both connection managers always give one.
		/// </summary>
		bool OnFailEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
			// Example: a NotSupported system fails into Compatibility from any state. A Supported
			// one does so only from Connecting or PairScanning; elsewhere nothing moves.
			if(state == EntryFlowStateEnum.Connecting ||
			   	state == EntryFlowStateEnum.PairScanning ||
			   	(ConnectionManager.HearingSystemDescriptor.HearingSystemSupportedStatus == Model.HearingSystemSupportedStatus.OnlySupportedByOtherApp) ||
			    	(ConnectionManager.HearingSystemDescriptor.HearingSystemSupportedStatus == Model.HearingSystemSupportedStatus.NotSupported))
			{
				PerformTransition(state, EntryFlowStateEnum.Compatibility, EntryFlowEventEnum.Fail, sourceModel);
			}

            return true;
		}

		bool OnRetryEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
			// Retry from Reboot goes back one step. From RebootInstructions or Connecting it
			// refreshes an EntryFlowViewModel source in place, and it reports handled even if the
			// source is of another type. From Welcome it reruns OnResume.
			if (state == EntryFlowStateEnum.Reboot)
			{
                // Required user interaction. Go back to reboot instructions and wait for user to push reboot button.
                PerformTransition(state, EntryFlowStateEnum.RebootInstructions, EntryFlowEventEnum.Next, sourceModel);
			}
            else if (state == EntryFlowStateEnum.RebootInstructions || state == EntryFlowStateEnum.Connecting)
			{
				// Automatic retry of reboot wrote disconnectgatt didn't help, so reset CM and start over...
                var evntModel = sourceModel as EntryFlowViewModel;
                if(evntModel == null) {
                } else evntModel.Refresh();
			}
            else if (state == EntryFlowStateEnum.Welcome)
            {
                OnResume();
            }
			else
			{
				return false;
			}
			return true;
		}

		bool OnAutoEvent(FlowStateEnum state, StateMachineViewModel sourceModel)
		{
			// Auto is how OnResume advances Welcome and ShowPair once an OS-level bond exists.
			if (state == EntryFlowStateEnum.Welcome || state == EntryFlowStateEnum.ShowPair)
			{
				PerformTransition(state, EntryFlowStateEnum.RebootInstructions, EntryFlowEventEnum.Next, sourceModel);
				}

			else if (state == EntryFlowStateEnum.RebootInstructions)
			{
				// Reboot is needed when the bond is already trusted, or when a bond is required
				// and discovery has not completed. Example: TrustedBondRequired with a status
				// other than OkCompleteSystem gives Reboot. Every other case goes to Connecting,
				// whatever the discovery status.
				if (ConnectionManager.TrustedBondPhase == Model.ConnectionManagerTrustedBondPhase.TrustedConnected 
                    || 
                    (ConnectionManager.HearingSystemDescriptor.TrustedBondRequired 
                     && ConnectionManager.DiscoverIdleStatus != Model.ConnectionManagerDiscoverIdleStatus.OkCompleteSystem))
                {
                    PerformTransition(state, EntryFlowStateEnum.Reboot, EntryFlowEventEnum.Next, sourceModel);
                }
                else if (ConnectionManager.DiscoverIdleStatus == Model.ConnectionManagerDiscoverIdleStatus.OkCompleteSystem)
				{
					PerformTransition(state, EntryFlowStateEnum.Connecting, EntryFlowEventEnum.Next, sourceModel);
				}
				else
				{
                    PerformTransition(state, EntryFlowStateEnum.Connecting, EntryFlowEventEnum.Next, sourceModel);
				}
			}

			else if (state == EntryFlowStateEnum.Reboot)
			{
                PerformTransition(state, EntryFlowStateEnum.Connecting, EntryFlowEventEnum.Next, sourceModel);
			}

			else if (state == EntryFlowStateEnum.Connecting)
			{
                // Auto in Connecting re-checks the bond. A required but untrusted bond sends the
                // flow back to RebootInstructions; otherwise Connecting is re-entered.
                NavigateBasedOnTrustedBond(state, sourceModel);
			}

			else
			{
				return false;
			}
			return true;
		}

        /// <summary>
        /// Shared by Initialize, Next and Auto. Only a required bond whose phase is
        /// NotTrustedConnected leads back to RebootInstructions. Both other branches go to
        /// Connecting, so discovery status does not change the target.
        /// </summary>
        void NavigateBasedOnTrustedBond(FlowStateEnum state, StateMachineViewModel sourceModel)
        {
            if (ConnectionManager.HearingSystemDescriptor.TrustedBondRequired &&
                    ConnectionManager.TrustedBondPhase == Model.ConnectionManagerTrustedBondPhase.NotTrustedConnected)
            {
				PerformTransition(state, EntryFlowStateEnum.RebootInstructions, EntryFlowEventEnum.Next, sourceModel);
            }
            else if (ConnectionManager.DiscoverIdleStatus == Model.ConnectionManagerDiscoverIdleStatus.OkCompleteSystem)
            {
                PerformTransition(state, EntryFlowStateEnum.Connecting, EntryFlowEventEnum.Next, sourceModel);
            }
            else
			{
                PerformTransition(state, EntryFlowStateEnum.Connecting, EntryFlowEventEnum.Next, sourceModel);
			}
        }

		bool OnErrorEvent(FlowStateEnum state, MvxViewModel sourceModel)
		{
			return false; 
		}

		/// <summary>
		/// Welcome and ShowPair share EntryFlowWelcomeViewModel. Any state not listed, such as
		/// Start, End or PairPrepare, yields null.
		/// </summary>
		public override Type SupportingModelTypeForState(FlowStateEnum state)
		{
			if(state == EntryFlowStateEnum.PermissionRequest) {
				return typeof(EntryFlowPermissionRequestViewModel);
			}
			else if(state == EntryFlowStateEnum.PairScanning) {
				return typeof(PairingFlowScanOverviewViewModel);
			}
            else if (state == EntryFlowStateEnum.GetUserTrackingDetails)
            {
                return typeof(EntryFlowTrackingUserDetails);
            }
			else if(state == EntryFlowStateEnum.Welcome) {
				return typeof(EntryFlowWelcomeViewModel);
			}
			else if (state == EntryFlowStateEnum.Prepare) {
				return typeof(EntryFlowPrepareViewModel);
			}
			else if(state == EntryFlowStateEnum.RebootInstructions) {
				return typeof(EntryFlowRebootInstructionsViewModel);
			}
			else if(state == EntryFlowStateEnum.Reboot) {
				return typeof(EntryFlowRebootViewModel);
			}
			else if (state == EntryFlowStateEnum.Connecting) {
				return typeof(EntryFlowConnectingViewModel);
			}
			else if (state == EntryFlowStateEnum.Done) {
				return typeof(EntryFlowDoneViewModel);
			}
			else if (state == EntryFlowStateEnum.Compatibility) {
				return typeof(EntryFlowCompatabilityViewModel);
			}
			else if (state == EntryFlowStateEnum.ShowPair) {
				return typeof(EntryFlowWelcomeViewModel);
			}
			else
			{
				return null;
			}
		}
		#endregion

        void UpdateEntryFlowStatus(bool status)
        {
        }

		void UpdateStatusInDebugMode(bool status)
		{
			UpdateEntryFlowStatus (status);
		}
        /// <summary>
        /// Raises TrustedBondClosed with empty arguments, and only when someone has subscribed.
        /// </summary>
        void OnTrustedBondClosed()
        {
            TrustedBondClosed?.Invoke(this, EventArgs.Empty);
        }
    }
}
