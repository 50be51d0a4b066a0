/*
 * Abstract base for remote notification payloads: it holds the type values and keys that identify
 * a notification and its rate-now and rate-later actions, and exposes the RsrId and
 * NotificationType that subclasses fill in.
 */
using Gandalf.Classes;
using Gandalf.ROS.Common;
using Model;

namespace Gandalf.ROS
{
    public abstract class RosRemoteNotificationInfo
    {
        protected const string RftTypeStringValue = "RFT";
        protected const string RfuTypeStringValue = "RFU";
        protected const string CloseRsrTypeStringValue = "CloseRSR";
        protected const string RftRatingTypeStringValue = "RFTRating";
        protected const string RftRatingReminderTypeStringValue = "RFTRatingReminder";
        protected const string RftRatingFinalTypeStringValue = "RFTRatingFinal";

        protected const string TypeKey = "gn-type";
        public const string RsrIdKey = "gn-rsr-id";

        protected const string RftRateNowActionID = "RFTRateNow";
        protected const string RftRateLaterActionID = "RFTRateLater";

        /// <summary>
        /// Protected, so only subclasses can create an instance.
        /// </summary>
        protected RosRemoteNotificationInfo()
        {
        }

        /// <summary>
        /// Public static copy of the protected TypeKey, so code outside the subclasses can read the
        /// key.
        /// </summary>
        public static string messageKeyType = RosRemoteNotificationInfo.TypeKey;
        public string RsrId { get; protected set; }
        /// <summary>
        /// Stays NotSupported unless a subclass sets a recognised type.
        /// </summary>
        public RosRemoteNotificationType NotificationType { get; protected set; } = RosRemoteNotificationType.NotSupported;
    }
}
