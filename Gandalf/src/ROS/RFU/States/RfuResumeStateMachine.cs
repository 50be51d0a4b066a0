/*
 * Builds the hierarchical state machine for resuming an interrupted installation, wiring entry
 * actions to the resume instance's setup, display and handler methods. Control goes from
 * initializing either to the intro or to reboot handling, depending on RebootNeeded once
 * "InitCompleted" arrives. After that, string events move between the states: requests and aborts
 * of cancellation, reboot waiting, and resume. Cancelling leads into recoveryCancelled, whose two
 * child states pick a failure display from InNormalMode or RebootFailed. "Resume" from the intro,
 * or "Close" after a failure, reaches the final end state.
 */
using Common.Statemachine.Model;

namespace Gandalf.ROS.RFU.States
{
    public class RfuResumeStateMachine : StateMachine<AbstractRfuResumeInstance>
    {
        private const string DefaultName = "RfuResumeInstallation";
        public RfuResumeStateMachine(string name = DefaultName) : base(name)
        {
            var initial = this.CreatePseudoState("initial");
            var end = this.CreatePseudoState("end", PseudoStateKind.Final);

            var initializing = this.CreateState("initializing").Entry(async s => await s.SetupAsync());
            var resuming = this.CreateState("resuming");
            var displayingIntro = resuming.CreateState("displayingIntro").Entry(s => s.SetupIntroDisplay());
            var canceling = resuming.CreateState("cancelling").Entry(s => s.SetupCancellingDisplay());
            // Composite state grouping the reboot screens; each cancel confirmation screen returns
            // to the screen it came from on "AbortCancel".
            var handlingRebootNeeded = this.CreateState("handlingRebootNeeded");
            var displayingRebootNeeded = handlingRebootNeeded.CreateState("displayingRebootNeeded").Entry(s => s.SetupRebootNeededDisplay());
            var cancellingReboot = handlingRebootNeeded.CreateState("cancellingReboot").Entry(s => s.SetupCancellingRebootDisplay());
            // Entering this state starts the wait itself; its outcome comes back as
            // "WaitingForRebootCompleted", and RebootFailed chooses between the completed screen
            // and failedNotWorking.
            var waitingForReboot = handlingRebootNeeded.CreateState("waitingForReboot").Entry(async s => { s.SetupWaitingForRebootDisplay(); await s.HandleWaitForRebootAsync(); });
            var displayingRebootCompleated = handlingRebootNeeded.CreateState("displayingRebootCompleted").Entry(async s => { s.SetupRebootCompletedDisplay(); await s.HandleRebootCompletedAsync(); });
            var cancellingWaitingForReboot = handlingRebootNeeded.CreateState("cancellingWaitingForReboot").Entry(s => s.SetupCancellingWaitingForRebootDisplay());
            // The entry action sits on the parent, so entering either failure child reports the
            // failure and cleans up before that child's display is set up.
            var recoveryCancelled = this.CreateState("recoveryCancelled").Entry(async s => { await s.ReportFailureAsync(); s.Cleanup(); });
            var failedNotWorking = recoveryCancelled.CreateState("failedNotWorking").Entry(s => s.SetupFailedNotWorkingDisplay());
            var failedWithWorkingHIs = recoveryCancelled.CreateState("failedWithWorkingHIs").Entry(s => s.SetupFailedWithWorkingHIsDisplay());
            initial.To(initializing);
            initializing.To(displayingIntro).When<string>((evt, s) => evt == "InitCompleted" && !s.RebootNeeded);
            initializing.To(displayingRebootNeeded).When<string>((evt, s) => evt == "InitCompleted" && s.RebootNeeded);
            displayingIntro.To(canceling).When<string>(evt => evt == "RequestCancel");
            // The resume display runs as the transition's effect, because the end pseudo-state has
            // no entry action.
            displayingIntro.To(end).When<string>(evt => evt == "Resume").Effect(s => s.DisplayResumeInstallation());
            canceling.To(displayingIntro).When<string>(evt => evt == "AbortCancel");
            displayingRebootNeeded.To(cancellingReboot).When<string>(evt => evt == "RequestCancel");
            cancellingReboot.To(displayingRebootNeeded).When<string>(evt => evt == "AbortCancel");
            cancellingReboot.To(failedNotWorking).When<string>(evt => evt == "Cancel");
            displayingRebootNeeded.To(waitingForReboot).When<string>(evt => evt == "ContinueWaitForReboot");
            waitingForReboot.To(displayingRebootCompleated).When<string>((evt, s) => evt == "WaitingForRebootCompleted" && !s.RebootFailed);
            waitingForReboot.To(failedNotWorking).When<string>((evt, s) => evt == "WaitingForRebootCompleted" && s.RebootFailed);
            waitingForReboot.To(cancellingWaitingForReboot).When<string>(evt => evt == "RequestCancel");
            cancellingWaitingForReboot.To(waitingForReboot).When<string>(evt => evt == "AbortCancel");
            // Declared on the parent state, so the intro is reached from whichever reboot screen
            // is active when this event arrives.
            handlingRebootNeeded.To(displayingIntro).When<string>(evt => evt == "HandlingRebootCompleted");
            // Confirming a cancel from the intro picks the failure screen by InNormalMode: false
            // gives failedNotWorking, true gives failedWithWorkingHIs.
            canceling.To(failedNotWorking).When<string>((evt, s) => evt == "Cancel" && !s.InNormalMode);
            canceling.To(failedWithWorkingHIs).When<string>((evt, s) => evt == "Cancel" && s.InNormalMode);
            recoveryCancelled.To(end).When<string>(evt => evt == "Close");
        }
    }
}
