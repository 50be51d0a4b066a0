/*
 * Three explicit values: Hidden 0 (the default), Shrinked 1 and Expanded 2.
 */
namespace Gandalf.ROS.UpdatesAndRequests
{
    public enum UpdateAndRequestCardDeleteState
    {
        Hidden = 0,
        Shrinked = 1,
        Expanded = 2
    }
}
