/*
 * Enumerates HI update item kinds, and NotSupported takes the implicit value zero.
 */
namespace Gandalf.ROS.Common
{
    public enum HIUpdateItemType
    {
        NotSupported,
        RFT,
        RFU
    }
}
