/*
 * Wraps the cross-platform battery plugin. Status and charge are read live from
 * CrossBattery.Current on each access, and the plugin's change event is passed on as this
 * service's BatteryChanged event. The service subscribes in the constructor and unsubscribes in
 * the finalizer.
 */
using Plugin.Battery;
using Plugin.Battery.Abstractions;
using System;

namespace Gandalf.Services
{
    public class BatteryStatusService : IBatteryStatusService
    {
        public BatteryStatusService()
        {
            SubscribeToEvents();
        }

        ~BatteryStatusService()
        {
            UnsubscribeFromEvents();
        }

        public BatteryStatus Status { get { return CrossBattery.Current.Status; } }

        public int RemainingChargePercent { get { return CrossBattery.Current.RemainingChargePercent; } }

        public event EventHandler BatteryChanged;

        private void SubscribeToEvents()
        {
            CrossBattery.Current.BatteryChanged += CrossBattery_Current_BatteryChanged;
        }

        private void UnsubscribeFromEvents()
        {
            CrossBattery.Current.BatteryChanged -= CrossBattery_Current_BatteryChanged;
        }

        private void CrossBattery_Current_BatteryChanged(object sender,
                                                         BatteryChangedEventArgs e)
        {
            // Subscribers get this service as sender and null event data, so they re-read Status
            // or RemainingChargePercent for the new values.
            BatteryChanged?.Invoke(this, null);
        }
    }
}
