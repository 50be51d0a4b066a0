namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read device info family name
    /// </summary>
    public class GNDevInfoFamilyName : StringProperty
    {
        /// <summary>
        /// The instrument family name, e.g. Avantum
        /// </summary>
        /// <returns>The family name</returns>
        public string GetDevInfoFamilyName()
        {
            // The family name string as decoded by the base string property.
            return GetString();
        }
    }
}
