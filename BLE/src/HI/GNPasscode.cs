namespace BLE.HI
{
	/// <summary>
    /// Platform Property to read passcode
    /// </summary>
    public class GNPasscode : StringProperty
	{
                /// <summary>
        /// The passcode for the instrument
        /// </summary>
        /// <returns>The passcode</returns>
		public string GetPasscode()
		{
			// The passcode text as decoded by the base string property.
			return GetString();
		}
	}
}
