using BLE.HI;

namespace BLE
{
    /// <summary>
    /// Device name
    /// </summary>
    public class GenAccDeviceName : StringProperty
    {
        /// <summary>
        /// Device name
        /// </summary>
        /// <returns>Device name</returns>
        public string GetDeviceName()
        {
            // Returns the raw property value as a string.
            return GetString();
        }
    }
}
