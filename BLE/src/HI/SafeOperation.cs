/*
 * Wraps one asynchronous action so that another party can start it while the caller waits on a
 * signal. Invoke clears the state, runs the action, records its result or exception, then sets the
 * handle. WaitForCompletion blocks a pool thread for up to 20 seconds. It then throws
 * TimeoutBLEException if nothing was recorded, rethrows a recorded failure, or returns the result.
 * Cancel records a cancellation exception through the same path.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace BLE.HI
{
    public delegate Task<T> SafeAction<T>();

    public class SafeOperation<T> 
	{
		SafeAction<T> operation;
        ManualResetEvent handle;
		Exception failedException;
		T result;

		bool completed;

        Guid uuid;
        string name;

        public SafeOperation(IBLEDevice device, Guid uuid, string name, SafeAction<T> action, bool isWrite)
		{
            this.uuid = uuid;
            this.name = name;
			handle = new ManualResetEvent(false);
			Device = device;
			this.operation = action;
			IsWrite = isWrite;
		}
		public bool IsWrite { get; set; }
		public IBLEDevice Device { get; private set; }
        
        public Guid OperationUUID { get { return uuid; } }

		internal async Task<T> WaitForCompletion()
		{
			await Task.Run (() =>
			{
				// The 20-second window starts when waiting starts, so time spent queued before
				// Invoke runs counts toward it.
				handle.WaitOne (20000);
			});

            if (!completed)
                throw new TimeoutBLEException(Device, string.Format("Could not complete {0} in time : {1}", name, uuid));
			if (failedException != null)
				throw failedException;
			return result;
		}

		internal void Failed(Exception ex)
		{
			completed = true;
			failedException = ex;
			handle.Set ();
		}

		internal void Succeeded(T res)
		{
			completed = true;
			result = res;
			handle.Set ();
		}

		internal async Task Invoke ()
		{
			try
            {
                // Reset first, so an earlier signal cannot satisfy a wait for this run.
                this.completed = false;
                this.handle.Reset();
				Succeeded(await operation ());
			} catch (Exception ex) {
				Failed (ex);
			}
		}

		internal void Cancel()
		{
			Failed (new BLEDeviceOperationCanceledException (Device, "Operation was cancelled"));
		}
    }

	/// <summary>
	/// This type and BLEDeviceOperationCanceledException only forward their arguments to
	/// BLEDeviceException.
	/// </summary>
	public class TimeoutBLEException : BLEDeviceException
	{
		public TimeoutBLEException(IBLEDevice device) : base(device)
		{
		}

		public TimeoutBLEException(IBLEDevice device,string message) : base(device,message)
		{
		}

		public TimeoutBLEException(IBLEDevice device, string message,Exception innerException) : base(device,message, innerException)
		{
		}
	}

	public class BLEDeviceOperationCanceledException : BLEDeviceException
	{
		public BLEDeviceOperationCanceledException(IBLEDevice device) : base(device)
		{
		}

		public BLEDeviceOperationCanceledException(IBLEDevice device, string message) : base(device,message)
		{
		}

		public BLEDeviceOperationCanceledException(IBLEDevice device, string message, Exception innerException) : base(device,message, innerException)
		{
		}
	}
}
