using System;
using Resources;
using Cloud;

namespace Gandalf
{
    public static class RFUStatusExtensions
    {
        /// <summary>
        /// One resource string per RFU status; an unlisted value throws IndexOutOfRangeException,
        /// so each new status needs its own case.
        /// </summary>
        public static string ToLocalizedString(this RFUStatus status)
        {
            switch (status)
            {
                case RFUStatus.RFU_ACCEPTED_BY_APP:
                    return Strings.RemoteOptimizationRFUStatusAcceptedbyApp;
                case RFUStatus.RFU_APPROVED_TO_DOWNLOAD:
                    return Strings.RemoteOptimizationRFUStatusApprovedToDownload;
                case RFUStatus.RFU_DELETED_BY_ADMIN:
                    return Strings.RemoteOptimizationRFUStatusDeletedByAdmin;
                case RFUStatus.RFU_DOWNLOADED_BY_APP:
                    return Strings.RemoteOptimizationRFUStatusDownloadedByApp;
                case RFUStatus.RFU_FAILED:
                    return Strings.RemoteOptimizationRFUStatusFailed;
                case RFUStatus.RFU_NOTIFIED_TO_APP:
                    return Strings.RemoteOptimizationRFUStatusNotifiedToApp;
                case RFUStatus.RFU_REJECTED_BY_APP:
                    return Strings.RemoteOptimizationRFUStatusRejectedByApp;
                case RFUStatus.RFU_STATUS_UNDEFINED:
                    return Strings.RemoteOptimizationRFUStatusUndefined;
                case RFUStatus.RFU_UPLOADED_TO_CLOUD:
                    return Strings.RemoteOptimizationRFUStatusUploadedToCloud;
                default:
                    throw new IndexOutOfRangeException();
            }
        }
    }
}
