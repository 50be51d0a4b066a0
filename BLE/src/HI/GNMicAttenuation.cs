using System.Threading.Tasks;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to handle microphone attenuation
    /// </summary>
    public class GNMicAttenuation : AttenuationProperty
    {
        /// <summary>
        /// Returns the microphone attenuation
        /// </summary>
        /// <returns>The microphone attenuation</returns>
        public byte GetMicrophoneAttenuation()
        {
            // Delegates to the shared attenuation property; these methods only give it a
            // microphone-specific name.
            return GetAttenuation();
        }

        /// <summary>
        /// Sets the microphone attenuation
        /// </summary>
        /// <param name="attenuation">The microphone attenuation</param>
        public async Task SetMicrophoneAttenuation(byte attenuation)
        {
            // Delegates to the shared attenuation property, which performs the write.
            await SetAttenuation(attenuation);
        }

    }
}
