using System;
using Resources;
using Cloud;

namespace Gandalf
{
    public static class RFTStatusExtensions
    {
        /// <summary>
        /// Each RFT status has its own resource string; a value outside the listed cases throws
        /// IndexOutOfRangeException, so a new status coming from the cloud needs a case added here.
        /// </summary>
        public static string ToLocalizedString(this RFTStatus status)
        {
            switch (status)
            {
                case RFTStatus.RFT_STATUS_UNDEFINED:
                    return Strings.RemoteOptimizationRFTStatusUndefined;
                case RFTStatus.RFT_ACCEPTED_AND_APPLIED_BY_APP:
                    return Strings.RemoteOptimizationRFTStatusAcceptedAndAppliedByApp;
                case RFTStatus.RFT_DELETED_BY_DISPENSER:
                    return Strings.RemoteOptimizationRFTStatusDeletedByDispenser;
                case RFTStatus.RFT_DOWNLOADED_BY_APP:
                    return Strings.RemoteOptimizationRFTStatusDownloadedByApp;
                case RFTStatus.RFT_FAILED:
                    return Strings.RemoteOptimizationRFTStatusFailed;
                case RFTStatus.RFT_REJECTED_BY_APP:
                    return Strings.RemoteOptimizationRFTStatusRejectedByApp;
                case RFTStatus.RFT_SAVED_IN_CLOUD:
                    return Strings.RemoteOptimizationRFTStatusSavedInCloud;
                case RFTStatus.RFT_SENT_TO_APP:
                    return Strings.RemoteOptimizationRFTStatusSentToApp;
                default:
                    throw new IndexOutOfRangeException();
            }
        }
    }
}
