/*
 * Wraps a deferred callback for a device with a sequence number and creation, start and completion
 * times, so its progress can be reported as text. Start runs the callback and throws if called
 * again, while Completed only records the finish time, so the caller must call it once the
 * operation ends. Two instances are equal when their callbacks are equal.
 */
using System;

namespace BLE.Droid
{
    class BLEDroidAction
    {
        private static int LiveCounter = 0;

        private Action action;

        internal bool start = false, finish = false;
        int counter = 0;
        internal BLEDroidDevice device;
        DateTime created, started, completed;
        internal BLEDroidAction(BLEDroidDevice device, Action action) {
            this.device = device;
            this.action = action;
            // Each instance takes the next value of the shared static counter, so the first action
            // is numbered 0, the next 1, and so on.
            counter = LiveCounter++;
            created = DateTime.Now;
        }
        internal void Start() {
            if (start) throw new Exception("Already started");
            started = DateTime.Now;
            this.start = true;
            action.Invoke();
        }
        internal void Completed() {
            this.finish = true;
            completed = DateTime.Now;
        }
        public override string ToString() {
            // Start is checked first, so an action marked completed but never started still reads
            // as not started.
            if (!start)
                return ">" + counter + ", " + device.UUID + " " + DateTime.Now.Subtract(created).TotalMilliseconds.ToString() + "ms not started";
            if (start && !finish)
                return ">" + counter + ", " + device.UUID + " " + DateTime.Now.Subtract(created).TotalMilliseconds.ToString() + "ms started " + DateTime.Now.Subtract(started).TotalMilliseconds.ToString() + "ms";
            return ">" + counter + ", " + device.UUID + " " + DateTime.Now.Subtract(created).TotalMilliseconds.ToString() + "ms started " + DateTime.Now.Subtract(started).TotalMilliseconds.ToString() + " completed in " + completed.Subtract(started).TotalMilliseconds.ToString() + "ms";
        }

        public override bool Equals(object obj) {
            return ((BLEDroidAction)obj).action.Equals(action);
        }
        public override int GetHashCode() {
            return start.GetHashCode();
        }
    }
}
