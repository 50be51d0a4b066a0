/*
 * Runs a demo installation by faking the three install phases with a progress counter that rises
 * in random steps, then sending each phase's completion event to the state machine. Each phase
 * first runs the base implementation, then fills its own slice of the progress bar (0–20, 20–80
 * with slower ticks, 80–100), then evaluates its completion event. Writing the cloud status does
 * nothing and finishes at once.
 */
using System.Threading.Tasks;
using Gandalf.ViewModels.EntryFlow;
using Gandalf.ViewModels.EntryFlow.Elements;
using Common.Statemachine.Model;

namespace Gandalf.ROS.RFU.States
{
    public sealed class DemoRfuInstallation : AbstractRfuInstallation
    {
        public DemoRfuInstallation(StateMachine<AbstractRfuInstallation> model, AbstractRfuPageViewModel viewModel, RfuFlow stateData)
            : base(model, viewModel, stateData)
        {
        }

        public override async Task PrepareAsync()
        {
            await base.PrepareAsync();
            await this.SimulateProgressAsync(0, 20);
            this.Model.Evaluate(this, "PreparingCompleted", true);
        }

        public override async Task WriteAsync()
        {
            await base.WriteAsync();
            // The longer delay makes the writing phase, the widest slice, run visibly slower than
            // the other two.
            await this.SimulateProgressAsync(20, 80, 400);
            this.Model.Evaluate(this, "WritingCompleted", true);
        }

        public override async Task FinishInstallationAsync()
        {
            await base.FinishInstallationAsync();
            await this.SimulateProgressAsync(80, 100);
            this.Model.Evaluate(this, "FinishingCompleted", true);
        }

        public override Task WriteCloudStatusToCloudAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Writes progress to the shared connection status and to DisplayProgress; if startProgress
        /// is already at or above maxProgress, the loop never runs.
        /// </summary>
        private async Task SimulateProgressAsync(int startProgress, int maxProgress, int delay = 200, int randMaxValue = 10)
        {
            var status = ConnectionProgressElement.ConnectionStatus;

            status.Progress = startProgress;
            this.DisplayProgress(status.Progress);
            status.DisplayProgress = true;

            var rand = new System.Random();
            while (status.Progress < maxProgress)
            {
                await Task.Delay(delay);
                // Each step is floor(randMaxValue/2) plus a random value from 0 to randMaxValue-1,
                // so 5–14 with the default of 10, clamped to the remaining gap. For example, at 75
                // toward 80 a step of 12 becomes 5, landing exactly on 80, so progress never
                // overshoots maxProgress.
                status.Progress += System.Convert.ToInt32(System.Math.Min(System.Math.Floor((double)randMaxValue / 2) + rand.Next(randMaxValue), maxProgress - status.Progress));
                DisplayProgress(status.Progress);
            }
        }
    }
}
