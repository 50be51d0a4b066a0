/*
 * Reports the first data byte as the unmute microphone attenuation, or 0 when Data is null or
 * empty. ToString right-aligns it to three characters.
 */
namespace BLE.HI
{
    public class GNUnmuteDefault : PlatformProperty
    {
        public byte GetUnmuteMicrophoneAttenuation()
        {
            if (Data != null && Data.Length > 0)
                return Data[0];
            return 0;
        }

        public override string ToString()
        {
            return string.Format("Microphone: {0,3}", GetUnmuteMicrophoneAttenuation());
        }
    }
}
