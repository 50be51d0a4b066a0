/*
 * Four flow states with implicit values 0 to 3; New is 0 and therefore the default.
 */
namespace Gandalf.ROS.Common
{
    public enum RsrFlowState
    {
        New,
        Sent,
        Failed,
        Closed,
    }
}
