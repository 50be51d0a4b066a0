/*
 * Two implicit values: NoOpenUpdatesAndRequests is 0 and NoClosedUpdatesAndRequests is 1.
 */
namespace Gandalf.ROS.UpdatesAndRequests
{
    public enum NoUpdatesType
    {
        NoOpenUpdatesAndRequests,
        NoClosedUpdatesAndRequests,
    }
}
