/*
 * Builds a fixed state graph that takes a reboot from an intro screen, through scanning for
 * hearing aids, to a readiness check. Cancel-confirmation detours branch off from the intro and
 * from both readiness checks. Each state's entry action calls a Display method on the
 * RebootNeededInstance, and transitions fire on string events from RebootNeededEventNames. A
 * failed scan either ends the run or, while CanRetry holds, leads to a failure readiness check
 * whose success returns to the intro for another attempt. Every transition into the end state runs
 * exactly one Report effect, for success, failure or cancellation.
 */
using Common.Statemachine.Model;
using System;

namespace Gandalf.ViewModels
{
    public class RebootNeededStateMachine : StateMachine<RebootNeededInstance>
    {
        /// <summary>
        /// All states and transitions are created here, so every instance of this machine carries
        /// the same graph.
        /// </summary>
        public RebootNeededStateMachine () : base("RebootNeededStateMachine")
        {
            // initial only hands over to waitingToStart, and end has no outgoing transitions, so
            // reaching it finishes the run.
            var initial = this.CreatePseudoState("initial", PseudoStateKind.Initial);
            var end     = this.CreatePseudoState("end", PseudoStateKind.Terminate);

            var waitingToStart = this.CreateState("waitingToStart");
            waitingToStart.Entry(instance => instance.DisplayIntro());

            var scanningForHearingAids = this.CreateState("scanningForHearingAids");
            scanningForHearingAids.Entry(instance => instance.DisplayWaitingForHearingAids());

            // hearingAidsFound leaves only on RebootCompleted and, unlike waitingToStart, offers
            // no cancel path.
            var hearingAidsFound = this.CreateState("hearingAidsFound");
            hearingAidsFound.Entry (instance => instance.DisplayHearingAidsFound());

            var confirmingCancelReboot = this.CreateState("confirmingCancelReboot");
            confirmingCancelReboot.Entry(instance => instance.DisplayConfirmCancelReboot());

            var confirmingCancelReadyCheck = this.CreateState("confirmingCancelReadyCheck");
            confirmingCancelReadyCheck.Entry(instance => instance.DisplayConfirmCancelReadyCheck());

            var performingFailureReadyCheck = this.CreateState("performingFailureReadyCheck");
            // The failure count is raised on the transition from a failed scan, before the failure
            // readiness check is displayed, so each failed scan counts once, including the one that leads here.
            performingFailureReadyCheck.Entry(async instance => { await instance.DisplayFailureReadyCheck(); });

            var performingSuccessReadyCheck = this.CreateState("performingSuccessReadyCheck");
            performingSuccessReadyCheck.Entry(async instance => {await instance.DisplaySuccessReadyCheck();});

            var confirmingCancelSuccessReadyCheck = this.CreateState("confirmingCancelSuccessReadyCheck");
            confirmingCancelSuccessReadyCheck.Entry(instance => instance.DisplayConfirmCancelSuccessReadyCheck());

            initial.To(waitingToStart, TransitionKind.Internal);

            // Cancelling from the intro first asks for confirmation, and CancelAborted returns to
            // waitingToStart, whose entry action shows the intro again.
            waitingToStart.To(confirmingCancelReboot, TransitionKind.Internal)
                          .When<String>(arg => arg==RebootNeededEventNames.RebootCancelled);

            waitingToStart.To(scanningForHearingAids, TransitionKind.Internal)
                          .When<String>(arg => arg == RebootNeededEventNames.WaitingToStartCompleted);

            confirmingCancelReboot.To(waitingToStart, TransitionKind.Internal)
                                  .When<String>(arg => arg == RebootNeededEventNames.CancelAborted);

            // ReadyCheckSucceeded means different things by state: here it restarts the attempt
            // from the intro, while from performingSuccessReadyCheck it ends the run as succeeded.
            // For example, with CanRetry true, ScanningFailed and then ReadyCheckSucceeded land
            // back in waitingToStart.
            performingFailureReadyCheck.To(waitingToStart, TransitionKind.Internal)
                                       .When<String>(arg => arg == RebootNeededEventNames.ReadyCheckSucceeded);

            scanningForHearingAids.To(hearingAidsFound, TransitionKind.Internal)
                                  .When<String> (arg => arg == RebootNeededEventNames.ScanningSucceeded);

            // The two ScanningFailed transitions have opposite CanRetry guards, so exactly one of
            // them matches a given failure; once retries are exhausted, the run ends as failed
            // without a readiness check.
            scanningForHearingAids.To(end, TransitionKind.Internal)
                                  .When<String>((arg, instance) => arg == RebootNeededEventNames.ScanningFailed && !instance.CanRetry)
                                  .Effect(instance => instance.ReportFailed());

            scanningForHearingAids.To(performingFailureReadyCheck, TransitionKind.Internal)
                      .When<String>((arg, instance) => arg == RebootNeededEventNames.ScanningFailed && instance.CanRetry)
                      .Effect(instance => instance.IncrementFailureCount());

            // The success readiness check starts only after RebootCompleted arrives while the
            // hearing aids are found.
            hearingAidsFound.To(performingSuccessReadyCheck, TransitionKind.Internal)
                            .When<String>(arg => arg == RebootNeededEventNames.RebootCompleted);

            performingSuccessReadyCheck.To(end, TransitionKind.Internal)
                                       .When<String>(arg => arg == RebootNeededEventNames.ReadyCheckFailed)
                                       .Effect(instance => instance.ReportFailed());

            performingSuccessReadyCheck.To(end, TransitionKind.Internal)
                                       .When<String>(arg => arg == RebootNeededEventNames.ReadyCheckSucceeded)
                                        .Effect(instance => instance.ReportSucceeded());

            // The success check has its own confirmation state, so CancelAborted returns here
            // rather than to the failure check.
            performingSuccessReadyCheck.To(confirmingCancelSuccessReadyCheck, TransitionKind.Internal)
                                        .When<String>(arg => arg == RebootNeededEventNames.ReadyCheckCancelled);

            confirmingCancelSuccessReadyCheck.To(performingSuccessReadyCheck, TransitionKind.Internal)
                                             .When<String>(arg => arg == RebootNeededEventNames.CancelAborted);

            // Confirming a cancel ends the run as cancelled from each of the three confirmation
            // states, and the same thing happens at both transitions that follow.
            confirmingCancelSuccessReadyCheck.To(end, TransitionKind.Internal)
                                            .When<String>(arg => arg == RebootNeededEventNames.CancelConfirmed)
                                             .Effect(instance => instance.ReportCancelled());

            confirmingCancelReboot.To(end, TransitionKind.Internal)
                                  .When<String>(arg => arg == RebootNeededEventNames.CancelConfirmed)
                                  .Effect(instance => instance.ReportCancelled());

            performingFailureReadyCheck.To(confirmingCancelReadyCheck, TransitionKind.Internal)
                                       .When<String>(arg => arg == RebootNeededEventNames.ReadyCheckCancelled);

            // Returning here runs the entry action again, which re-displays the failure readiness
            // check.
            confirmingCancelReadyCheck.To(performingFailureReadyCheck, TransitionKind.Internal)
                                      .When<String>(arg => arg == RebootNeededEventNames.CancelAborted);

            // A failed failure readiness check ends the run as failed without another scan,
            // whatever CanRetry says.
            performingFailureReadyCheck.To(end, TransitionKind.Internal)
                                       .When<String>(arg => arg == RebootNeededEventNames.ReadyCheckFailed)
                                       .Effect(instance => instance.ReportFailed());

            confirmingCancelReadyCheck.To(end, TransitionKind.Internal)
                          .When<String>(arg => arg == RebootNeededEventNames.CancelConfirmed)
                          .Effect(instance => instance.ReportCancelled());

        }
    }
}
