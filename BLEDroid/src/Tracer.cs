/*
 * Writes debug messages to the Android log under a fixed tag, each prefixed with the milliseconds
 * elapsed since the class's static start time.
 */
using System;
using System.Diagnostics;

namespace BLE.Droid
{
	public static class Tracer
	{
        private const bool TraceEnable = true;
public static void Trace(string info)
        {
			if (!TraceEnable)
				return;

			Android.Util.Log.Debug("smart3d", string.Format("{0} {1}", DateTime.Now.Subtract(StartUpTime ).TotalMilliseconds, info));
		}
		static DateTime StartUpTime = DateTime.Now;
	}
}
