/*
 * Exception carrying the BLE device passed to its constructor, exposed read-only through Device.
 */
using System;

namespace BLE.HI
{
	public class DeviceNotFoundException : Exception
	{

		private IBLEDevice device;

		public IBLEDevice Device
		{
			get { return device; }
		}

		public DeviceNotFoundException(IBLEDevice device)
		{
			this.device = device;
		}

	}
}
