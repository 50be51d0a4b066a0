/*
 * Shows the first data byte as a number, or None when empty.
 */
namespace BLE.HI
{
    public class GNPushButton : PlatformProperty
    {
        public override string ToString()
        {
            return Data != null && Data.Length != 0 ? Data [0].ToString () : "None";
		}
    }
}
