
/*
 * Holds a volume level byte and a mute flag, with value equality; level 0 unmuted doubles as the
 * undefined marker.
 */
namespace Model
{
    public struct Volume
    {
        public byte CurrentVolume
        {
            get;
            set;
        }

        public bool Muted
        {
            get;
            set;
        }

        public Volume(byte volume, bool isMuted)
        {
            CurrentVolume = volume;
            Muted = isMuted;
        }

        public static Volume Default()
        {
            // The default level is 170, unmuted.
            return new Volume(volume: 170, isMuted: false);
        }

        public static Volume Undefined()
        {
            return new Volume(volume: 0, isMuted: false);
        }

        /// <summary>
        /// True for level 0 when not muted. A zero-initialized Volume and a real level of 0 unmuted
        /// both count as undefined, while level 0 muted does not.
        /// </summary>
        public bool IsUndefined()
        {
            return this == Undefined();
        }

        public override string ToString()
        {
            return string.Format("(CurrentVolume={0}, Muted={1})", CurrentVolume, Muted);
        }

        public bool Equals(Volume other)
        {
            return this == other;
        }
        public override bool Equals(object obj)
        {
            return obj is Volume && this == (Volume)obj;
        }
        public static bool operator ==(Volume x, Volume y)
        {
            return (x.CurrentVolume == y.CurrentVolume)
                   &&
                   (x.Muted == y.Muted)
                   ;
        }
        public static bool operator !=(Volume x, Volume y)
        {
            return !(x == y);
        }
        public override int GetHashCode()
        {
            return new { CurrentVolume, Muted }.GetHashCode();
        }
    }
}
