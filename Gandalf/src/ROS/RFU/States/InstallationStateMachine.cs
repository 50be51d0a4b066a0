/*
 * Runs an RFU installation as a hierarchical state machine over an AbstractRfuInstallation
 * context, advanced by string events. Each package gets a tips screen and then goes through
 * preparing, writing and finishing, looping until no package is left. A static flag shared by all
 * instances stops a second run from starting while one is past its tips stage. Failures during
 * installing or rolling back lead to failure states, where "Retry", "Restore" or closing events
 * lead on to the terminal states.
 */
namespace Gandalf.ROS.RFU.States
{
    using System;
    using Classes;
    using global::Common.Statemachine.Model;

    public class InstallationStateMachine : StateMachine<AbstractRfuInstallation>
    {
        /// <summary>
        /// Static, so it spans every instance: set once tips complete, cleared on entering finished
        /// or through ResetHasRunningInstances.
        /// </summary>
        public static bool HasRunningInstances { get; private set; }

        public static void ResetHasRunningInstances()
        {
            HasRunningInstances = false;
        }

        private const string DefaultName = "RfuInstallation";
        /// <summary>
        /// When true, the flag check and set apply even if DemoModeHelper reports demo mode.
        /// </summary>
        private readonly bool runFromUnitTest;

        public InstallationStateMachine(string name = DefaultName, bool runFromUnitTest = false) : base(name)
        {
            this.runFromUnitTest = runFromUnitTest;

            var initial = this.CreatePseudoState("initial", PseudoStateKind.Initial);

            // Composite state: its entry and exit wrap preparing, writing and finishing, and its
            // outgoing transitions apply from any of those children.
            var installing = this.CreateState("installing")
                .Entry(s =>
                    {
                        s.SetInProgressStatus();
                        s.CreateInstallUIElements();
                    })
                .Exit(s => s.ClearInstallationStatus());

            // The retry count is reset only after the tips for the current package have been
            // awaited.
            var showingTips = this.CreateState("showingInstallTips")
                .Entry(async s =>
                    {
                        s.CreateInstallTipsUIElements();
                        await s.ShowInstallTipsForCurrentPackage();
                        s.ResetRetryCount();
                    });

            var preparing = installing.CreateState("preparing").Entry(async s => await s.PrepareAsync());
            var writing = installing.CreateState("writing").Entry(async s => await s.WriteAsync());
            var finishing = installing.CreateState("finishingInstall").Entry(async s => await s.FinishInstallationAsync());

            var failing = this.CreateState("failing").Entry(s => s.SetFailingStatus());
            var failingState1 = failing.CreateState("bluetoothFailure")
                .Entry(s => s.BluetoothFailingAsync())
                .Exit(s => s.CleanupBluetoothFailing());
            var failingState2 = failing.CreateState("certificateFailure").Entry(async s => await s.CertificateFailingAsync());
            var failingState3 = failing.CreateState("generalFailure").Entry(async s => await s.GeneralFailingAsync());
            // A top-level state rather than a child of failing, so the "Restore", "UserCancelled"
            // and "Fail" transitions of failing do not apply here; only "Retry" and "Abort" leave
            // it.
            var failingState4 = this.CreateState("batteryFailure")
                .Entry(s =>
                    {
                        s.HandleBatteryFailure();
                        s.CreateFailingUIElements();
                        s.ShowFailing();
                    });

            // succeeded, failed and abortedBattery are children, so reaching any of them clears
            // the running flag, and leaving them writes the cloud status.
            var finished = this.CreateState("finished")
                .Entry(s => HasRunningInstances = false)
                .Exit(async s => await s.WriteCloudStatusToCloudAsync());

            var succeeded = finished.CreateState("succeeded").Entry(async s =>
                {
                    s.SetSucceededStatus();
                    await s.ShowSuccessAsync();
                });

            var failed = finished.CreateState("failed").Entry(async s =>
                {
                    s.SetFailedStatus();
                    await s.ShowFailureAsync();
                });

			var abortedBattery = finished.CreateState("abortedBattery").Entry(s =>
				{
					s.SetAbortedStatus();
					s.ShowAbortedBattery();
				});

            var rollingBack = this.CreateState("rollingBack")
                .Entry(s =>
                {
                    s.SetInProgressStatus();
                    s.CreateInstallUIElements();
                })
                .Exit(s => s.ClearInstallationStatus());

            var preparingRollback = rollingBack.CreateState("preparingRollback").Entry(async s => await s.PrepareRollbackAsync());

            var end = this.CreatePseudoState("end", PseudoStateKind.Terminate);

            // Throws if another instance has set the flag and the check is active, so a second
            // start fails before any tips are shown.
            initial.To(showingTips).Effect(x =>
                {
                    if (HasRunningInstances && (this.runFromUnitTest || !DemoModeHelper.IsInDemoMode))
                    {
                        throw new InvalidOperationException("Cannot start a new RFU installation when another one is already running.");
                    }
                });

            // The flag is raised here, not at start, so an instance still showing tips does not
            // yet block others.
            showingTips.To(preparing).When(arg => arg == "ShowingInstallTipsCompleted")
                .Effect(x =>
                    {
                        if (this.runFromUnitTest || !DemoModeHelper.IsInDemoMode)
                        {
                            HasRunningInstances = true;
                        }
                    });

            preparing.To(writing).When(arg => arg == "PreparingCompleted");

            writing.To(finishing).When(arg => arg == "WritingCompleted");

            // With two packages the path is tips, preparing, writing, finishing, then tips again
            // for the second package, and finally succeeded. The cloud write here is not awaited
            // before moving to the next package.
            finishing.To(showingTips).When((evt, s) => evt == "FinishingCompleted" && s.NextPackage != null)
                .Effect(s =>
                    {
                        _ = s.WriteCloudStatusToCloudAsync();
                        s.GoToNextPackage();
                    });
            finishing.To(succeeded).When((evt, s) => evt == "FinishingCompleted" && s.NextPackage == null);

            succeeded.To(end);

            // These apply in any installing child state; "Fail" leads to the general failure
            // state.
            installing.To(failingState1).When(arg => arg == "BluetoothFail");
            installing.To(failingState2).When(arg => arg == "CertificateFail");
            installing.To(failingState3).When(arg => arg == "Fail");
            installing.To(failingState4).When(arg => arg == "BatteryFail");
            // Retry re-enters preparing, not the tips, so the current package is attempted again.
            failing.To(preparing).When(arg => arg == "Retry");
            failingState4.To(preparing).When(arg => arg == "Retry");
            failingState4.To(abortedBattery).When(arg => arg == "Abort");
            abortedBattery.To(end).When(arg => arg == "Close");
            failed.To(end).When(arg => arg == "Close");

            failing.To(preparingRollback).When(arg => arg == "Restore");
            // A rollback ends in failed whether or not the restore worked; RestoreFailed tells the
            // two outcomes apart.
            rollingBack.To(failed).When((evt, s) => evt == "RestoreCompleted");
            rollingBack.To(failed).When((evt, s) => evt == "RestoreFailed").Effect(s => s.RestoreFailed = true);

            rollingBack.To(failingState1).When(arg => arg == "BluetoothFail");
            rollingBack.To(failingState2).When(arg => arg == "CertificateFail");
            rollingBack.To(failingState3).When(arg => arg == "Fail");
            rollingBack.To(failingState4).When(arg => arg == "BatteryFail");
            failing.To(failed).When(s => s == "UserCancelled");
            // Inside failing, "Fail" ends the run, while the same event during installing only
            // enters generalFailure.
            failing.To(failed).When(s => s == "Fail");
        }
    }
}
