/*
 * Test-page view model that exposes persisted user-setting flags, terms acceptance and the
 * instruments' ongoing satisfy state as bindable booleans, each paired with a toggle command and
 * an allowed flag. Getters query the persistence manager, terms manager or hearing system on every
 * access, and toggle commands write the negation of the current value. It follows the hearing
 * model's current system, moving its instrument PropertyChanged handlers from the old system to
 * the new one, and raises all properties when relevant instrument values change. Dispose releases
 * the model and instrument subscriptions; the finalizer detaches only the instrument handlers.
 */
using System;
using MvvmCross.Core.ViewModels;
using Gandalf.Classes;
using Model;
using Persistence;
using Gandalf.ViewModels.EntryFlow;
using MvvmCross.Platform;

namespace Gandalf.ViewModels
{
    public class TestPage3ViewModel : MvxViewModel, IDisposable
    {
        /// <summary>
        /// Resolved once in the constructor; the hearing system and instrument fields are replaced
        /// by AttachToHearingSystem whenever the current system changes.
        /// </summary>
        IPersistenceManager persistenceManager;
        IHearingModel hearingModel;
        IHearingSystem hearingSystem;
        Managers.TermsManager.ITermsManager termsManager;
        /// <summary>
        /// Instruments of the attached system as they were at attach time.
        /// </summary>
        IHearingInstrument hiLeft;
        IHearingInstrument hiRight;

        public bool EntryFlowCompleted
        {
            get { return persistenceManager.GetUserSettingAsBool("settings.entry.flow.completed"); }
        }

        /// <summary>
        /// Every ToggleAllowed and Allowed flag on this page returns true, except
        /// OngoingSatisfyToggleAllowed, which depends on demo mode and pairing.
        /// </summary>
        public bool EntryFlowCompletedToggleAllowed
        {
            get { return true; }
        }

        public bool TermsOfUseAccepted
        {
            get { return termsManager.IsTermsAccepted(); }
        }

        public bool TermsOfUseAcceptedToggleAllowed
        {
            get { return true; }
        }

        public bool HideDemoLabel
        {
            get { return persistenceManager.GetUserSettingAsBool("settings.hide.demo.label"); }
        }

        public bool HideDemoLabelToggleAllowed
        {
            get { return true; }
        }

        public bool FinderFirstTimeDialogShown
        {
            get { return persistenceManager.GetUserSettingAsBool("settings.finder.first.time.dialog.shown"); }
        }

        public bool FinderFirstTimeDialogShownToggleAllowed
        {
            get { return true; }
        }

        public bool AutoProgramChangeDialogShown
        {
            get { return persistenceManager.GetUserSettingAsBool("settings.auto.program.change.dialog.shown"); }
        }

        public bool AutoProgramChangeDialogShownToggleAllowed
        {
            get { return true; }
        }

        public bool NudgingAcceleratedMode
        {
            get { return persistenceManager.GetUserSettingAsBool("settings.nudging.accelerated.mode"); }
        }

        public bool NudgingAcceleratedModeAllowed
        {
            get { return true; }
        }

        public bool RestartIntroScreenMode
        {
            // Toggled by OnRestartIntroScreenForTestToggleCommand through
            // ToggleRestartIntroScreenForTestCompleted.
            get { return persistenceManager.GetUserSettingAsBool("settings.nudging.restart.intro.screens"); }
        }

        public bool RestartIntroScreenModeAllowed
        {
            get { return true; }
        }

        public bool NudgingInDemoMode
        {
            get { return persistenceManager.GetUserSettingAsBool("settings.nudging.in.demo.mode"); }
        }

        public bool NudgingInDemoModeAllowed
        {
            get { return true; }
        }

        public bool OngoingSatisfy
        {
            // False when the best-available instrument reports NotUsed; otherwise that
            // instrument's OngoingSatisfy flag.
            get { return hearingSystem.GetHearingInstrumentWithBestAvailableState().State != HearingInstrumentState.NotUsed ? hearingSystem.GetHearingInstrumentWithBestAvailableState().OngoingSatisfy : false; }
        }

        public MvxCommand OnConsentForceLaunchCommand { get; private set; }
        public MvxCommand OnEntryFlowCompletedToggleCommand { get; private set; }
        public MvxCommand OnEntryFlowForceLaunchCommand { get; private set; }
        public MvxCommand OnTermsOfUseAcceptedToggleCommand { get; private set; }
        public MvxCommand OnHideDemoLabelToggleCommand { get; private set; }
        public MvxCommand OnFinderFirstTimeDialogShownToggleCommand { get; private set; }
        public MvxCommand OnAutoProgramChangeDialogShownToggleCommand { get; private set; }
        public MvxCommand OnOngoingSatisfyToggleCommand { get; private set; }
        public MvxCommand OnNudgingAccelaratedModeToggleCommand { get; private set; }
        public MvxCommand OnNudgingInDemoModeToggleCommand { get; private set; }
        public MvxCommand OnRestartIntroScreenForTestToggleCommand { get; private set; }
        public bool OngoingSatisfyToggleAllowed
        {
            // Allowed only in demo mode with at least one paired instrument.
            get { return hearingModel.DemoMode && hearingSystem.AnyPairedHearingInstruments(); }
        }

        private string _startcallscreen;
        public string StartCallScreen
        {
            // Fixed label assigned in the constructor.
            get { return _startcallscreen; }
        }

        public MvxCommand OnStartCallScreenLaunchCommand { get; private set; }

        /// <summary>
        /// Subscribes to both instruments of the new system and raises every property, since all
        /// hearing-based values may differ for the new system.
        /// </summary>
        void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            hearingSystem = newHearingSystem;
            hiLeft = hearingSystem.HILeft;
            hiRight = hearingSystem.HIRight;
            hiLeft.PropertyChanged += HearingInstrumentPropertyChanged;
            hiRight.PropertyChanged += HearingInstrumentPropertyChanged;
            RaiseAllPropertiesChanged();
        }

        void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            // Unsubscribes through the old system's own HILeft and HIRight, not through the cached
            // hiLeft and hiRight fields.
            oldHearingSystem.HILeft.PropertyChanged -= HearingInstrumentPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= HearingInstrumentPropertyChanged;
        }

        /// <summary>
        /// The singletons must be resolved before AttachToHearingSystem runs, because it reads
        /// hearingModel's current system.
        /// </summary>
        public TestPage3ViewModel()
        {
            OnConsentForceLaunchCommand = new MvxCommand(LaunchConsentFlow);
            OnEntryFlowCompletedToggleCommand = new MvxCommand(ToggleEntryFlowCompleted);
            OnEntryFlowForceLaunchCommand = new MvxCommand(LaunchEntryFlow);
            this.OnStartCallScreenLaunchCommand = new MvxCommand(StartCallScreenLaunch);
            OnTermsOfUseAcceptedToggleCommand = new MvxCommand(ToggleTermsOfUseAccepted);
            OnHideDemoLabelToggleCommand = new MvxCommand(ToggleHideDemoLabel);
            OnFinderFirstTimeDialogShownToggleCommand = new MvxCommand(ToggleFinderFirstTimeDialogShown);
            OnAutoProgramChangeDialogShownToggleCommand = new MvxCommand(ToggleAutoProgramChangeDialogShown);
            OnOngoingSatisfyToggleCommand = new MvxCommand(ToggleOngoingSatisfy);
            OnNudgingAccelaratedModeToggleCommand = new MvxCommand(ToggleNudgingAccelaratedModeCompleted);
            OnNudgingInDemoModeToggleCommand = new MvxCommand(ToggleNudgingInDemoModeCompleted);
            OnRestartIntroScreenForTestToggleCommand = new MvxCommand(ToggleRestartIntroScreenForTestCompleted);
            persistenceManager = Mvx.GetSingleton<IPersistenceManager>();
            hearingModel = Mvx.GetSingleton<IHearingModel>();
            termsManager = Mvx.GetSingleton<Managers.TermsManager.ITermsManager>();

            // The lambda is kept in hearingSystemChanged so Dispose can remove this exact
            // delegate; on each switch the old system is detached before the new one is attached,
            // so handlers are not left on the replaced system's instruments.
            hearingModel.CurrentHearingSystemChanged += hearingSystemChanged = (oldHearingSystem, newHearingSystem) =>
            {
                DetachFromHearingSystem(oldHearingSystem);
                AttachToHearingSystem(newHearingSystem);
            };

            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
            this._startcallscreen = "Start Call Screen";

        }
        private async void LaunchEntryFlow()
        {
            var entryFlowManager = await global::Common.Singleton.Get<IEntryFlowManager>();
            // Executes the manager's launch command with a null parameter.
            entryFlowManager.LaunchEntryflowCommand.Execute(null);
        }

        private void StartCallScreenLaunch()
        {
            // Navigates to the UpdatesAndRequests view model through MvvmCross.
            this.ShowViewModel<Gandalf.ROS.UpdatesAndRequests.UpdatesAndRequestsViewModel>();
        }

        

        private async void LaunchConsentFlow()
        {
            var consentManager = await global::Common.Singleton.Get<Model.Consent.IConsentManager>();
            // Requests consent in the Mandatory state; the awaited result is not used.
            await consentManager.RequestConsentAsync(Model.Consent.ConsentState.Mandatory);
        }
        

        ~TestPage3ViewModel()
        {
            // Detaches only the instrument handlers; the model subscription is removed only in
            // Dispose.
            DetachFromHearingSystem(hearingSystem);
        }

        /// <summary>
        /// Holds the delegate subscribed in the constructor, which is needed to unsubscribe it.
        /// </summary>
        CurrentHearingSystemChanged hearingSystemChanged;

        /// <summary>
        /// The page's view disposes it when the page is closed: the model's and the instruments'
        /// handlers are released then, as they keep the finalizer from ever running.
        /// </summary>
        public void Dispose()
        {
            hearingModel.CurrentHearingSystemChanged -= hearingSystemChanged;
            DetachFromHearingSystem(hearingSystem);
            // Suppressing finalization stops the finalizer from detaching a second time.
            GC.SuppressFinalize(this);
        }

        void HearingInstrumentPropertyChanged(System.Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            IHearingInstrument hi = sender as IHearingInstrument;
            // Only State, SelectedProgramIndex and AvailablePrograms changes trigger a full
            // refresh; the names come from property expressions, so they follow renames. Either
            // instrument can be the sender.
            if (
                e.PropertyName == global::Common.PropertyUtility.GetPropertyName(() => hi.State) ||
                e.PropertyName == global::Common.PropertyUtility.GetPropertyName(() => hi.SelectedProgramIndex) ||
                e.PropertyName == global::Common.PropertyUtility.GetPropertyName(() => hi.AvailablePrograms))
            {
                RaiseAllPropertiesChanged();
            }
        }
        private void ToggleRestartIntroScreenForTestCompleted()
        {
            // Toggles of this kind read the current setting through its property and store the
            // negation, so true is saved as false.
            persistenceManager.SetUserSetting("settings.nudging.restart.intro.screens", !RestartIntroScreenMode);
        }
        private void ToggleNudgingAccelaratedModeCompleted()
        {
            persistenceManager.SetUserSetting("settings.nudging.accelerated.mode", !NudgingAcceleratedMode);
        }
        private void ToggleNudgingInDemoModeCompleted()
        {
            persistenceManager.SetUserSetting("settings.nudging.in.demo.mode", !NudgingInDemoMode);
        }
        
        private void ToggleEntryFlowCompleted()
        {
            persistenceManager.SetUserSetting("settings.entry.flow.completed", !EntryFlowCompleted);
        }

        private void ToggleTermsOfUseAccepted()
        {
            // Terms state lives in the terms manager rather than in persistence, so it is flipped
            // through AcceptTerms or DeclineTerms.
            if (termsManager.IsTermsAccepted())
            {
                termsManager.DeclineTerms();
            }
            else
            {
                termsManager.AcceptTerms();
            }
        }
       

        private void ToggleHideDemoLabel()
        {
            persistenceManager.SetUserSetting("settings.hide.demo.label", !HideDemoLabel);
            // DemoModeHelper.Refresh is called after saving, so it sees the new value.
            DemoModeHelper.Refresh();
        }

        private void ToggleFinderFirstTimeDialogShown()
        {
            persistenceManager.SetUserSetting("settings.finder.first.time.dialog.shown", !FinderFirstTimeDialogShown);
        }

        private void ToggleAutoProgramChangeDialogShown()
        {
            persistenceManager.SetUserSetting("settings.auto.program.change.dialog.shown", !AutoProgramChangeDialogShown);
        }

        private void ToggleOngoingSatisfy()
        {
            // The state read from the best-available instrument drives every instrument, so
            // instruments that differed end up equal. Example: if the best instrument reports
            // true, each instrument is set to deactivated.
            bool ongoingSatisfy = hearingSystem.GetHearingInstrumentWithBestAvailableState().OngoingSatisfy;

            // foreach casts each element to the concrete HearingInstrument type, on which the
            // setters are called.
            foreach (HearingInstrument hi in hearingSystem.HearingInstruments)
            {
                hi.SetSatisfyActivated(!ongoingSatisfy);
                // Progress follows the new state. Turning satisfy on restarts it at 0, and turning
                // it off gives 32767 (complete), so OngoingSatisfy follows the toggle.
                hi.SetSatisfyProgress(ongoingSatisfy ? Convert.ToUInt16(UInt16.MaxValue / 2) : Convert.ToUInt16(0));
            }
        }
    }
}
