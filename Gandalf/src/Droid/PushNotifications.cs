using System.Collections.Generic;
using Gandalf.ROS;

namespace Gandalf.Droid
{
    /// <summary>A push notification's data, as the messaging service hands it to the app.</summary>
    public class RemoteNotificationInfo : RosRemoteNotificationInfo
    {
        private static readonly Dictionary<string, RosRemoteNotificationType> Types = new Dictionary<string, RosRemoteNotificationType>
        {
            [RftTypeStringValue] = RosRemoteNotificationType.RFT,
            [RfuTypeStringValue] = RosRemoteNotificationType.RFU,
            [CloseRsrTypeStringValue] = RosRemoteNotificationType.CloseRSR,
            [RftRatingTypeStringValue] = RosRemoteNotificationType.RFTRating,
            [RftRatingReminderTypeStringValue] = RosRemoteNotificationType.RFTRatingReminder,
            [RftRatingFinalTypeStringValue] = RosRemoteNotificationType.RFTRatingFinal
        };

        public RemoteNotificationInfo(IDictionary<string, string> data)
        {
            string value;
            RosRemoteNotificationType type;
            if (data.TryGetValue(TypeKey, out value) && value != null && Types.TryGetValue(value, out type))
                NotificationType = type;
            if (data.TryGetValue(RsrIdKey, out value))
                RsrId = value;
        }

        /// <summary>The button of the notification that was tapped, as the app names it.</summary>
        public static string ButtonAction(string actionId)
        {
            if (actionId == RftRateNowActionID)
                return RosRemoteActionType.Now.ToString();
            return actionId == RftRateLaterActionID ? RosRemoteActionType.Later.ToString() : null;
        }
    }

    public class ApplicationStateReporter : IApplicationStateReporter
    {
        public bool IsApplicationActive { get; set; }
    }

    /// <summary>
    /// The messaging service's receiver: a push that arrives while the app is in front is handled
    /// at once; one tapped in the notification shade (or on one of its buttons) brings the app from
    /// the background, which then becomes active.
    /// </summary>
    public static class PushNotifications
    {
        public static void Receive(IDictionary<string, string> data, bool tapped = false, string actionId = null)
        {
            var state = new ApplicationStateReporter { IsApplicationActive = !tapped };
            RosNotificationHelper.HandleNotification(state, new RemoteNotificationInfo(data), RemoteNotificationInfo.ButtonAction(actionId));
            if (tapped)
                RosNotificationHelper.HandleAppActivated();
        }
    }
}
