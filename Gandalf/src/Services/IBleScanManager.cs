/*
 * Generic scan manager contract over device and platform reference types; it searches, stops,
 * filters devices, stores a selected result and reports through two events.
 */
using System;
using System.Threading.Tasks;
using BLE;
using BLE.HI;
using Gandalf.ViewModels.EntryFlow.Elements;

namespace Gandalf.Services
{
	public interface IBleScanManager<TDevice, TPlatform> : Common.IManager
		where TDevice : class, IBLEDevice
		where TPlatform : class, IHIPlatform
	{
		event EventHandler<string> ScanStatusChanged;
		event EventHandler<bool> SearchingChanged;

		void StopScanning();

		/// <summary>
		/// The default scanTime is default(TimeSpan), which is TimeSpan.Zero.
		/// </summary>
		Task<BleScanPairViewModel> SearchForDevices(TimeSpan scanTime = default(TimeSpan));

		void SaveSelectedHiDevice (BleScanPairViewModel selectedHiDevice);

		void ApplyFilter(Func<TDevice, bool> filter);
	}
}
