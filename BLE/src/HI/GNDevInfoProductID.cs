namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read device info product ID.
    /// </summary>
    public class GNDevInfoProductID : StringProperty
    {
        /// <summary>
        /// Reads and returns the product id from the instrument
        /// </summary>
        /// <returns>The product id</returns>
        public string GetDevInfoProductID()
        {
            // Trailing spaces are stripped because the id arrives padded to a fixed width.
            return GetString().TrimEnd(' ');
        }
    }
}
