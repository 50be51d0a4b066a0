namespace BLE.HI
{
    /// <summary>
    /// Platform Property to determine which side(left/right) a given instrument is
    /// </summary>
    public class GNLeftRight : PlatformProperty
    {
        /// <summary>
        /// Returns the first byte, or 0 when no data is stored.
        /// </summary>
        public byte GetSide()
        {
            if (Data != null && Data.Length > 0)
                return Data[0];
            return 0;
        }

        /// <summary>
        /// Side 0 is left and 1 is right; with no data GetSide gives 0, so the instrument reads as
        /// left.
        /// </summary>
        public virtual bool IsLeftSide
        {
            get { return GetSide() == 0; }
        }

        public virtual bool IsRightSide
        {
            get { return GetSide() == 1; }
        }

        public override string ToString()
        {
            // Values other than 0 and 1 print Unknown.
            return GetSide().ToString() + " - " + (IsLeftSide ? "Left" : (IsRightSide ? "Right" : "Unknown"));
        }
    }
}
