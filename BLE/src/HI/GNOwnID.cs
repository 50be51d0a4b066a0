namespace BLE.HI
{
	/// <summary>
    /// Platform Property for reading own id (local instrument)
    /// </summary>
    public class GNOwnID : NetworkIDProperty
	{
                /// <summary>
        /// Reads own ID
        /// </summary>
		public string GetOwnID()
		{
			// The local instrument's network id, formatted by the base class.
			return GetNetworkID();
		}

		/// <summary>
        /// Indicates if we are connected with a Cochlear device
        /// </summary>
		public bool IsCochlear
		{
			// A 20-byte id marks a Cochlear device, the same test as for the other id.
			get { return IsSet && (Data.Length == 20); }
		}
	}
}
