/*
 * Defines the contract for one run of the firmware update resume flow, as an instance type for the
 * shared state machine model. It declares display setup steps, async handlers, failure reporting
 * and cleanup for derived classes to implement. It also exposes three flags that describe the
 * hearing aids' reboot state.
 */
namespace Gandalf.ROS.RFU.States
{
    using System.Threading.Tasks;
    using global::Common.Statemachine.Model;

    public abstract class AbstractRfuResumeInstance : StateMachineInstance<AbstractRfuResumeInstance>
    {
        public abstract Task SetupAsync();

        public abstract void SetupIntroDisplay();

        public abstract void SetupRebootNeededDisplay();

        public abstract void SetupCancellingDisplay();

        public abstract void DisplayResumeInstallation();

        public abstract void SetupCancellingRebootDisplay();

        public abstract void SetupWaitingForRebootDisplay();

        public abstract Task HandleWaitForRebootAsync();

        public abstract void SetupRebootCompletedDisplay();

        public abstract Task HandleRebootCompletedAsync();

        public abstract void SetupCancellingWaitingForRebootDisplay();

        public abstract void SetupFailedNotWorkingDisplay();

        public abstract void SetupFailedWithWorkingHIsDisplay();

        public abstract Task ReportFailureAsync();

        public abstract void Cleanup();

        /// <summary>
        /// The only flag with a public setter; RebootFailed and InNormalMode can be changed only by
        /// this class or derived classes.
        /// </summary>
        public bool RebootNeeded { get; set; }

        public bool RebootFailed { get; protected set; }

        public bool InNormalMode { get; protected set; }
    }
}
