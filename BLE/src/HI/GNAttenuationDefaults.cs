namespace BLE.HI
{
    /// <summary>
    /// Platform Property to handle the default microphone attenuation and default streamer attenuation
    /// </summary>
    public class GNAttenuationDefaults : PlatformProperty
    {
        /// <summary>
        /// Returns the default microphone attenuation, or 0 if not available
        /// </summary>
        /// <returns>The default microphone attenuation</returns>
        public byte GetDefaultMicrophoneAttenuation()
        {
            // Byte 0 holds the microphone attenuation; missing data reads as 0.
            if (Data != null && Data.Length > 0)
                return Data[0];
            return 0;
        }

        /// <summary>
        /// Returns the default streamer attenuation, or 0 if not available
        /// </summary>
        /// <returns>The default streamer attenuation</returns>
        public byte GetDefaultStreamerAttenuation()
        {
            // Byte 1 holds the streamer attenuation and needs at least two bytes of data.
            if (Data != null && Data.Length > 1)
                return Data[1];
            return 0;
        }

        /// <summary>
        /// String representation of the default microphone and streamer attenuation property
        /// </summary>
        /// <returns>The string representation</returns>
        public override string ToString()
        {
            return string.Format("Microphone: {0,3}\nStreamer  : {1,3}", GetDefaultMicrophoneAttenuation(), GetDefaultStreamerAttenuation());
        }
    }
}
