/*
 * Exposes a battery status, an integer remaining-charge percentage and a change event.
 */
using System;
using Plugin.Battery.Abstractions;

namespace Gandalf.Services
{
	public interface IBatteryStatusService
	{
		event EventHandler BatteryChanged;

		BatteryStatus Status { get; }

		int RemainingChargePercent { get; }
	}
}
