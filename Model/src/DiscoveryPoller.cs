/*
 * Polls every two seconds to decide whether to ask the connection manager for a hearing-instrument
 * discovery. StartPolling and StopPolling toggle isStarted and the timer. Each expiry runs
 * StartDiscoveryIfNeeded and restarts the timer only if polling is still on. The check requires
 * several conditions: the app is active, BLE is powered on, demo mode is off, discovery is not
 * suspended, no hearing system is configured, and the discover state is idle. It then counts
 * connected peripherals offering the LEA service. A lone peripheral gets one extra cycle for a
 * partner to appear, tracked by awaitingMoreConnectedPeripherals.
 */
using System;
using BLE;
using Common;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Model
{
    
    class DiscoveryPoller
    {
        private IBLEManager bleManager;
        private IHearingModel hearingModel;
        private IConnectionManager connectionManager;
        
        private ITimer timer;
        private TimeSpan timerTick = TimeSpan.FromSeconds(2);
        private bool isStarted = false;

        /// <summary>
        /// True only after a poll that saw exactly one connected device; every other outcome of a
        /// poll clears it.
        /// </summary>
        private bool awaitingMoreConnectedPeripherals;

        public DiscoveryPoller(IBLEManager bleManager, IHearingModel hearingModel, IConnectionManager connectionManager, ITimer timerParam = null)
        {
            this.bleManager = bleManager;
            this.hearingModel = hearingModel;
            this.connectionManager = connectionManager;
            // Timer
            timer = timerParam;
            // An injected timer only gets its period set; otherwise a new Timer with the
            // two-second tick is created.
            if (timer == null)
                timer = new Timer(timerTick);
            else
                timer.SetTime(timerTick);
            timer.timerExpired += async (object sender, EventArgs e) =>
            {
                await StartDiscoveryIfNeeded();
                // isStarted is read after the await, so a StopPolling call made while the check
                // was running prevents the restart.
                if (isStarted)
                    timer.Restart();
            };
        }

        public void StartPolling()
        {
            // Only start polling if it is not the case!
            if (!isStarted)
            {
                isStarted = true;
                timer.StartTimer();
            }
            else
            {
                // it is already polling
            }
        }
        
        public void StopPolling()
        {
            // Only stop polling if it is not the case!
            if (isStarted)
            {
                isStarted = false;
                timer.StopTimer();
            }
            else
            {
                // it is already stopped
            }
        }
        
        public bool IsStarted
        {
            get { return isStarted; }
        }

        // Flow description:
        // timer-expired-> (are we in a state to do discovery?) => no => return
        //                                                      => yes => is there exactly one connected peripheral? => yes => do discovery 
        //                                                                                                           => no => return

        private async Task StartDiscoveryIfNeeded()
        {
            // Any failed app, radio or mode precondition, or a hearing system configuration other
            // than None, ends this cycle and drops a pending wait.
            if (!(connectionManager.AppIsActive && bleManager.State == BLEState.PoweredOn && 
                    !hearingModel.DemoMode && !connectionManager.DiscoverySuspended())
                || hearingModel.LiveHearingSystem.GetHearingSystemConfiguration() != HearingSystemConfiguration.None)
            {
                awaitingMoreConnectedPeripherals = false;
                return;
            }
            if (connectionManager.DiscoverState != ConnectionManagerDiscoverState.Idle)
            {
                awaitingMoreConnectedPeripherals = false;
                return;
            }
            
            var connectedDeviced = await bleManager.RetrieveDevices(new System.Collections.Generic.List<Guid>{GNConstants.LeaService});
            var nbOfConnectedDevices = connectedDeviced.Count;
            if (nbOfConnectedDevices == 0)
            {
                awaitingMoreConnectedPeripherals = false;
                return;
            }
            // Trace: poll one sees 1 device, sets the flag and returns; poll two still sees 1,
            // finds the flag set and triggers. Two or more devices trigger at once.
            if (nbOfConnectedDevices == 1)
            {
                if (awaitingMoreConnectedPeripherals == false)
                {
                    // Only wait for one additional poll cycle before doing the discovery
                    awaitingMoreConnectedPeripherals = true;
                    return;
                }
            }
            awaitingMoreConnectedPeripherals = false;
            connectionManager.TriggerDiscoveryAttempt();
        }
    }
}
