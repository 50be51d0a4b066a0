/*
 * Runs device operations one at a time: the list head is the running operation and later entries
 * wait their turn. Each caller awaits its own operation, and the finally block that ends the
 * head's wait starts the next entry. A new write cancels queued operations on the same UUID, and
 * Disconnected fails everything outstanding.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BLE.HI
{
    public class OperationQueue<T>
    {
		List<SafeOperation<T>> operations = new List<SafeOperation<T>>();
		bool shouldQueueUp = true;

        /// <summary>
        /// Suppresses change notifications for a property that asks for it while any listed
        /// operation targets its UUID.
        /// </summary>
        public bool ShouldNotify(IHIProperty p)
        {
            if(p.PreventNotification)
            {
                foreach (var op in operations)
                    if (op.OperationUUID == p.UUID)
                        return false;
            }
            return true;
        }

		public Task<T> InvokeRead(IBLEDevice device,Guid uuid, string name,SafeAction<T> action)
		{
			return Invoke (device, uuid, name, action, false);
		}

		public Task<T> InvokeWrite(IBLEDevice device, Guid uuid, string name, SafeAction<T> action)
		{
			return Invoke (device, uuid, name, action, true);
		}

		async Task<T> Invoke(IBLEDevice device, Guid uuid,string name, SafeAction<T> action, bool isWrite)
		{
			T result;
			if (shouldQueueUp) {
				var op = new SafeOperation<T> (device, uuid, name, action, isWrite);
				if (operations.Count == 0) {
					operations.Add (op);
                    op.Invoke ();
                } else {
					if (isWrite) {
						List<SafeOperation<T>> toremove = new List<SafeOperation<T>>();
						// Stops at index 1, so the running head is never cancelled; isWrite is
						// already true here, so queued reads on the same UUID are cancelled too.
						for (int i = operations.Count - 1; i >=1; i--) {
							var o = operations [i];
							if (o.OperationUUID == uuid & isWrite) {
								toremove.Add (o);
							}
						}

						// Removed before cancelling, so their finally blocks do not find them at
						// the head and start another operation.
						foreach(var o in toremove)
						{
							operations.Remove (o);
						}
						foreach(var o in toremove)
						{
							o.Cancel ();
						}
					}
					operations.Add (op); 
				}

				try {
					result = await op.WaitForCompletion ();

				} finally {
					// Only the head advances the queue; a head that timed out is removed as well,
					// letting the next one start.
					if (operations.Count > 0 && op == operations[0]) {
						operations.RemoveAt (0);
						if (operations.Count > 0) {
							operations [0].Invoke ();
						}
					}
				}
			} else {
				result = await action ();
			}
			return result;
		}

		public void Disconnected(IBLEDevice device)
		{
			List<SafeOperation<T>> l = new List<SafeOperation<T>> ();
			l.AddRange (operations);
			// Cleared before failing, so the waiting callers find an empty list in their finally
			// blocks and start nothing.
			operations.Clear ();
			foreach (var op in l) {
				op.Failed (new BLEDeviceDisconnectedException (device));
			}
			operations.Clear ();
		}
    }
}
