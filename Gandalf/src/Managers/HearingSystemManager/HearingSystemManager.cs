/*
 * Tracks the connection state of the model's current hearing system and raises connected and
 * disconnected events. When the current system changes, it detaches from the old system's
 * instruments, cancels the pending delayed action, and reports a disconnect if the state was not
 * Disconnected. It then attaches to the new system and evaluates it. Each instrument State change
 * re-evaluates the current system. A fully connected system is announced at once, and one with no
 * connected instruments is reported as disconnected. A partly connected system is announced only
 * after Timeout, through the shared DelayedAction.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Gandalf.Services;
using Model;

namespace Gandalf.Managers.HearingSystemManager
{
    public class HearingSystemManager : IHearingSystemManager
    {
	    private readonly IHearingModel _hearingModel;
        /// <summary>
        /// The one delayed announcement used for partly connected systems. It is cancelled on a
        /// system switch and before every connect or disconnect evaluation.
        /// </summary>
        private DelayedAction _delayedAction = new DelayedAction();

        /// <summary>
        /// Uses a default wait of 20 seconds before a partly connected system is announced.
        /// </summary>
        public HearingSystemManager(IHearingModel hearingModel) : this(hearingModel, TimeSpan.FromSeconds(20))
        {
        }
		
		public HearingSystemManager(IHearingModel hearingModel, TimeSpan timeout)
		{
			Timeout = timeout;
            ConnectedState = HearingSystemConnectedState.Disconnected;
			_hearingModel = hearingModel ?? throw new ArgumentNullException(nameof(hearingModel));
			_hearingModel.CurrentHearingSystemChanged += HearingModelCurrentHearingSystemChanged;
			// Evaluates the system that is already current. A null old system means there is
			// nothing to detach.
			HearingModelCurrentHearingSystemChanged(null, _hearingModel.CurrentHearingSystem);
		}

		public TimeSpan Timeout { get; set; }
        public HearingSystemConnectedState ConnectedState { get; private set; }

        public event EventHandler<HearingSystemEventArgs> HearingSystemConnected;
        public event EventHandler<HearingSystemEventArgs> HearingSystemDisconnected;

        /// <summary>
        /// These async void wrappers adapt the async handlers to event signatures; no caller awaits
        /// their completion.
        /// </summary>
        private async void HearingModelCurrentHearingSystemChanged(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
        {
            await HearingModelCurrentHearingSystemChangedAsync(oldHearingSystem, newHearingSystem);
        }

        private async void HearingInstrumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            await HearingInstrumentPropertyChangedAsync(sender, e);
        }

        private async Task HearingModelCurrentHearingSystemChangedAsync(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
        {
            if (oldHearingSystem != null)
            {
                oldHearingSystem.HearingSystemConfigurationChanged -= HearingSystemConfigurationChanged;
                foreach (var hi in oldHearingSystem.HearingInstruments)
				    hi.PropertyChanged -= HearingInstrumentPropertyChanged;
				await _delayedAction.CancelAsync();
            }
            // On a switch, a connected or partly connected state always ends with a disconnect
            // event that carries the old system.
            if (ConnectedState != HearingSystemConnectedState.Disconnected)
            {
                ConnectedState = HearingSystemConnectedState.Disconnected;
                HearingSystemDisconnected?.Invoke(this, new HearingSystemEventArgs(oldHearingSystem));
            }
            if (newHearingSystem != null)
            {
                newHearingSystem.HearingSystemConfigurationChanged += HearingSystemConfigurationChanged;
                foreach (var hi in newHearingSystem.HearingInstruments)
					hi.PropertyChanged += HearingInstrumentPropertyChanged;
                await WaitForHearingSystemFullyConnectedAsync(newHearingSystem);
            }
        }

        private void HearingSystemConfigurationChanged(HearingSystemConfiguration hearingSystemConfiguration)
        {
        }

        private async Task HearingInstrumentPropertyChangedAsync(object sender, PropertyChangedEventArgs e)
        {
            if (sender is IHearingInstrument hi)
            {
                // Only State changes trigger re-evaluation, and they evaluate the model's current
                // system rather than the sender's own system.
                if (e.PropertyName == nameof(hi.State))
                {
                    await WaitForHearingSystemFullyConnectedAsync(_hearingModel.CurrentHearingSystem);
                }
            }
        }

        private async Task WaitForHearingSystemFullyConnectedAsync(IHearingSystem hearingSystem)
        {
            if (hearingSystem.HearingSystemFullyConnected())
            {
                await OnHearingSystemFullyConnected(hearingSystem);
            }
            else
            {
                if (!hearingSystem.AnyConnectedHearingInstruments())
                {
                    await OnHearingSystemDisconnected(hearingSystem);
                }
                else
                {
                    // When the timer fires, OnHearingSystemFullyConnected runs even if the system
                    // is still partial. For example, with one of two instruments connected, after
                    // 20 seconds the state becomes PartialConnected and HearingSystemConnected is
                    // raised.
                    _delayedAction.ExecuteDelayed(Timeout, async () =>
                    {
                        await OnHearingSystemFullyConnected(hearingSystem);
                    });
                }
            }
        }

        private async Task OnHearingSystemFullyConnected(IHearingSystem hearingSystem)
        {
            await _delayedAction.CancelAsync();
            // The event fires only on a real state change to a non-disconnected state.
            if (UpdateConnectedState(hearingSystem) && ConnectedState != HearingSystemConnectedState.Disconnected)
            {
                HearingSystemConnected?.Invoke(this, new HearingSystemEventArgs(hearingSystem));
            }
        }

        private async Task OnHearingSystemDisconnected(IHearingSystem hearingSystem)
        {
            bool interrupted = await _delayedAction.CancelAsync();
            // The non-short-circuit | makes UpdateConnectedState run even when interrupted is
            // true. The event fires if either flag is true and the state ends Disconnected, so a
            // true result from CancelAsync alone can raise a second disconnect.
            if ((interrupted | UpdateConnectedState(hearingSystem)) && ConnectedState == HearingSystemConnectedState.Disconnected)
            {
                HearingSystemDisconnected?.Invoke(this, new HearingSystemEventArgs(hearingSystem));
            }
        }

        /// <summary>
        /// Returns whether the state changed. Fully connected takes precedence over partly
        /// connected, which takes precedence over Disconnected.
        /// </summary>
        private bool UpdateConnectedState(IHearingSystem hearingSystem)
        {
            if (hearingSystem.HearingSystemFullyConnected())
            {
                if (ConnectedState != HearingSystemConnectedState.FullConnected)
                {
                    ConnectedState = HearingSystemConnectedState.FullConnected;
                    return true;
                }
                return false;
            }

            if (hearingSystem.AnyConnectedHearingInstruments())
            {
                if (ConnectedState != HearingSystemConnectedState.PartialConnected)
                {
                    ConnectedState = HearingSystemConnectedState.PartialConnected;
                    return true;
                }
                return false;
            }

            if (ConnectedState != HearingSystemConnectedState.Disconnected)
            {
                ConnectedState = HearingSystemConnectedState.Disconnected;
                return true;
            }
            return false;
        }
    }
}
