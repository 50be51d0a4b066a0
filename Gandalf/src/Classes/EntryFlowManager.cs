/*
 * Decides when to start the entry flow state machine and raises EntryFlowCompleted when the flow
 * is skipped or its trusted bond closes. PresentEntryFlowIfRequired should run first, because it
 * captures the view model that every later launch hands to a new EntryFlowStateMachine. Launches
 * also come from LaunchEntryflowCommand and from connection manager events: a trusted bond being
 * required, or discovery reaching Paired. The command and both event handlers check
 * IsEntryFlowLaunched so they do not start a second flow while one runs. Each launch resets the
 * connection manager and, outside demo mode, may forget the stored hearing system configuration.
 */
using Gandalf.ViewModels;
using Gandalf.ViewModels.EntryFlow;
using Gandalf.ViewModels.EntryFlow.StateMachine;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using System;
using Model;
using Common;
using Persistence;

namespace Gandalf.Classes
{
    public class EntryFlowManager : IEntryFlowManager, Common.IManager, IDisposable
    {
        #region 3. Manager initilization code

        public event EventHandler EntryFlowCompleted;

        private void OnEntryFlowCompleted()
        {
            (EntryFlowCompleted).Raise(this);
        }

        readonly IPersistenceManager persistenceManager;
        readonly IConnectionManager connectionManager;
        readonly IHearingModel hearingModel;

        readonly MvxCommand<bool> launchEntryflowCommand;

        public EntryFlowManager(IPersistenceManager persistenceManager, IConnectionManager connectionManager, IHearingModel hearingModel)
        {
            this.persistenceManager = persistenceManager;
            this.connectionManager = connectionManager;
            this.hearingModel = hearingModel;
            // The bool argument is passed on as keepPairHi. Before launching, the command marks
            // the entry flow as not completed, resets the connection and picks the starting state.
            // If instruments are already paired at OS level, it triggers a discovery attempt and
            // starts at RebootInstructions. Otherwise it clears trusted bond information and
            // starts at PairScanning.
            launchEntryflowCommand = new MvxCommand<bool>((keep) =>
            {
                persistenceManager.EntryFlowCompleted(false);
                connectionManager.Reset(true, true);

                var entryFlowState = EntryFlowStateEnum.PairScanning;
                if (connectionManager.AnyHearingInstrumentsPairedAtOSLevel())
                {
                    connectionManager.TriggerDiscoveryAttempt();
                    entryFlowState = EntryFlowStateEnum.RebootInstructions;
                }
                else
                {
                    connectionManager.ClearTrustedBondInformation();
                }

                LaunchEntryFlow(entryFlowState, keep);
            }, (arg) => !IsEntryFlowLaunched);

            // Handlers are detached only by Dispose(true); the finalizer path leaves them
            // attached.
            AttachEventHandlers();
        }

        ~EntryFlowManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            System.GC.SuppressFinalize(this);
            Dispose(true);
        }

        public MvxCommand<bool> LaunchEntryflowCommand
        {
            get
            {
                return launchEntryflowCommand;
            }
        }
        #endregion

        public void OnStart()
        {
            AppIsActive = true;
        }

        public void OnSleep()
        {
            AppIsActive = false;
        }

        public void OnResume()
        {
            AppIsActive = true;

            StateMachine?.OnResume();
        }

        internal bool AppIsActive
        {
            get
            {
                return appIsActive;
            }
            set
            {
                if (value != appIsActive)
                {
                    appIsActive = value;
                }
            }
        }

        private bool IsEntryFlowLaunched
        {
            get;
            set;
        }

        private bool appIsActive = true;

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DetachEventHandlers();
            }
        }

        private EntryFlowStateMachine StateMachine
        {
            get
            {
                return stateMachine;
            }
            set
            {
                // Every new state machine is subscribed to TrustedBondClosed, which is the event
                // that clears IsEntryFlowLaunched and reports completion.
                stateMachine = value;
                stateMachine.TrustedBondClosed += StateMachine_TrustedBondClosed;
            }
        }

        private EntryFlowStateMachine stateMachine;

        private StateMachineViewModel currentViewModel;

        public void PresentEntryFlowIfRequired (StateMachineViewModel currentViewModel)
        {
            this.currentViewModel = currentViewModel;
            var entryFlowCompleted = persistenceManager.GetUserSettingAsBool("settings.entry.flow.completed");
            var hearingInstrumentsAppearValid = hearingModel.LiveHearingSystem.GetHearingSystemConfiguration() != HearingSystemConfiguration.None;

            // The flow runs outside demo mode when the completion setting is false or the live
            // hearing system reports configuration None. For example, a completed flow with
            // configuration None still launches, while demo mode always skips.
            bool launchEntryFlow = !hearingModel.DemoMode && (!entryFlowCompleted || !hearingInstrumentsAppearValid);

            if (launchEntryFlow)
            {
                // This path does not check IsEntryFlowLaunched before launching.
                LaunchEntryFlow(FlowStateEnum.Start);
            }
            else
            {
                OnEntryFlowCompleted();
                // Skipping the flow resumes discovery, as the TrustedBondClosed handler does when
                // a flow ends.
                connectionManager.ResumeDiscovery();
            }
        }

        public void OnManagerSystemReady()
        {
        }

        public void OnManagerSystemShutdown()
        {
        }

        private void StateMachine_TrustedBondClosed(object sender, EventArgs e)
        {
            connectionManager.ResumeDiscovery();
            IsEntryFlowLaunched = false;
            OnEntryFlowCompleted();
        }

        void ShowViewModelInvoker(Type modelType, object argumentObject)
        {
            NavigationHelper.ShowViewModel(modelType, argumentObject);
        }

        private void AttachEventHandlers()
        {
            connectionManager.DiscoverStateChanged += ConnectionManager_DiscoverStateChanged;
            connectionManager.TrustedBondRequired += ConnectionManager_TrustedBondRequired;
        }

        private void DetachEventHandlers()
        {
            connectionManager.DiscoverStateChanged -= ConnectionManager_DiscoverStateChanged;
            connectionManager.TrustedBondRequired -= ConnectionManager_TrustedBondRequired;
        }

        private void ConnectionManager_TrustedBondRequired()
        {
            if (!IsEntryFlowLaunched)
                LaunchEntryFlow(EntryFlowStateEnum.RebootInstructions, true);
        }

        private void ConnectionManager_DiscoverStateChanged(ConnectionManagerDiscoverState discoverState, ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            // A Paired discovery state starts the flow at RebootInstructions with keepPairHi left
            // at false.
            if (!IsEntryFlowLaunched && discoverState == ConnectionManagerDiscoverState.Paired)
            {
                LaunchEntryFlow(EntryFlowStateEnum.RebootInstructions);
            }
        }

        private void LaunchEntryFlow(FlowStateEnum initialState, bool keepPairHi = false)
        {
            // Set first, so later TrustedBondRequired or Paired events are ignored until
            // TrustedBondClosed clears the flag.
            IsEntryFlowLaunched = true;

            SetFirstRunOfApplication();
            if (DemoModeHelper.IsInDemoMode)
            {
                connectionManager.ResumeDiscovery();
            }
            else
            {
                connectionManager.Reset(true, true);
                // The configuration is forgotten only when discovery is not Paired after the reset
                // and the caller did not ask to keep it. For example, a launch from
                // TrustedBondRequired passes true and so always keeps it.
                if (connectionManager.DiscoverState != ConnectionManagerDiscoverState.Paired && !keepPairHi)
                {
                    hearingModel.LiveHearingSystem.ForgetHearingSystemConfiguration();
                }
            }
            
            // The view model passed here is the one captured by the last
            // PresentEntryFlowIfRequired call, which is null if that method has not run yet.
            StateMachine = new EntryFlowStateMachine(ShowViewModelInvoker, currentViewModel, initialState, connectionManager);
        }

        private void SetFirstRunOfApplication()
        {
            // Sets the first-run setting to true on every launch, not only the first one.
            persistenceManager.SetUserSetting("splash.is.first.time.application.run", true);
        }
    }
}
