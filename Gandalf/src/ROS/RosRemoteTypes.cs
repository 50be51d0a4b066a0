/*
 * Enumerates ROS flow actions, now-or-later choices and notification kinds. RFT and RFU share the
 * values 1 and 2 in both the action and notification enums.
 */
namespace Gandalf.ROS
{
    public enum RfxFlowAction
    {
        InstallRft = 1,
        InstallRfu = 2
    }

    public enum RosRemoteActionType
    {
        Now = 0,
        Later = 1
    }

    public enum RosRemoteNotificationType
    {
        NotSupported = 0,
        RFT = 1,
        RFU = 2,
        CloseRSR = 3,
        RFTRating = 4,
        RFTRatingReminder = 5,
        RFTRatingFinal = 6
    }
}
