namespace BLE.HI
{
    /// <summary>
    /// Platform Property for reading other id (the other instrument in a pair)
    /// </summary>
    public class GNOtherID : NetworkIDProperty
    {
        /// <summary>
        /// Reads other ID
        /// </summary>
        public string GetOtherID()
        {
            // The paired instrument's network id, formatted by the base class.
            return GetNetworkID();
        }

        /// <summary>
        /// Indicates if we are connected with a Cochlear device
        /// </summary>
        public bool IsCochlear
        {
            // A 20-byte id marks a Cochlear device; Data is dereferenced only after IsSet has been
            // checked.
            get { return IsSet && (Data.Length == 20); }
        }
    }
}
