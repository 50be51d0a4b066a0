/*
 * Turns an RFUStatus value into its text from the Strings resources through a single switch, as an
 * extension method callable as status.ToLocalizedString().
 */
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
                case RFUStatus.AcceptedbyApp:
                    return Strings.RemoteOptimizationRFUStatusAcceptedbyApp;
                case RFUStatus.ApprovedToDownload:
                    return Strings.RemoteOptimizationRFUStatusApprovedToDownload;
                case RFUStatus.DeletedByAdmin:
                    return Strings.RemoteOptimizationRFUStatusDeletedByAdmin;
                case RFUStatus.DownloadedByApp:
                    return Strings.RemoteOptimizationRFUStatusDownloadedByApp;
                case RFUStatus.Failed:
                    return Strings.RemoteOptimizationRFUStatusFailed;
                // NotifiedtoApp and RejectedbyApp map to resource names spelled with a capital To
                // and By, while AcceptedbyApp keeps its lower-case spelling in both places.
                case RFUStatus.NotifiedtoApp:
                    return Strings.RemoteOptimizationRFUStatusNotifiedToApp;
                case RFUStatus.RejectedbyApp:
                    return Strings.RemoteOptimizationRFUStatusRejectedByApp;
                case RFUStatus.Undefined:
                    return Strings.RemoteOptimizationRFUStatusUndefined;
                case RFUStatus.UploadedToCloud:
                    return Strings.RemoteOptimizationRFUStatusUploadedToCloud;
                case RFUStatus.FailedBootloader:
                    return Strings.RemoteOptimizationRFUStatusFailedBootloader;
                case RFUStatus.CertificateError:
                    return Strings.RemoteOptimizationRFUStatusCertificateError;
                default:
                    // A number cast to RFUStatus that matches no member also lands here and
                    // throws.
                    throw new IndexOutOfRangeException();
            }
        }
    }
}
