/*
 * Turns an RFTStatus value into its text from the Strings resources. It is an extension method, so
 * callers write status.ToLocalizedString(), and one switch maps each listed value to its own
 * resource.
 */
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
            // Each case returns at once, so nothing falls through and the order of the cases does
            // not change the result.
            switch (status)
            {
                case RFTStatus.Undefined:
                    return Strings.RemoteOptimizationRFTStatusUndefined;
                case RFTStatus.AcceptedAndAppliedByApp:
                    return Strings.RemoteOptimizationRFTStatusAcceptedAndAppliedByApp;
                case RFTStatus.DeletedByDispenser:
                    return Strings.RemoteOptimizationRFTStatusDeletedByDispenser;
                case RFTStatus.DownloadedByApp:
                    return Strings.RemoteOptimizationRFTStatusDownloadedByApp;
                case RFTStatus.Failed:
                    return Strings.RemoteOptimizationRFTStatusFailed;
                case RFTStatus.RejectedByApp:
                    return Strings.RemoteOptimizationRFTStatusRejectedByApp;
                case RFTStatus.SavedInCloud:
                    return Strings.RemoteOptimizationRFTStatusSavedInCloud;
                case RFTStatus.SentToApp:
                    return Strings.RemoteOptimizationRFTStatusSentToApp;
                // These two enum members carry an RFT prefix that their resource names do not.
                case RFTStatus.RFTRollbackReady:
                    return Strings.RemoteOptimizationRFTStatusRollbackReady;
                case RFTStatus.RFTRespondedByAudiologist:
                    return Strings.RemoteOptimizationRFTStatusRespondedByAudiologist;
                case RFTStatus.FinalReport:
                    return Strings.RemoteOptimizationRFTStatusFinalReport;
                case RFTStatus.NotifiedWithoutFile:
                    return Strings.RemoteOptimizationRFTStatusNotifiedWithoutFile;
                default:
                    // A number cast to RFTStatus that matches no member also reaches this branch
                    // and throws.
                    throw new IndexOutOfRangeException();
            }
        }
    }
}
