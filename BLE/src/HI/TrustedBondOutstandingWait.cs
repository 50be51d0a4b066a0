/*
 * Adds a settable InProcess flag to the OutstandingWait it extends.
 */
namespace BLE.HI
{
    internal class TrustedBondOutstandingWait : OutstandingWait
    {
        public bool InProcess { get; set; }
    }
}
