/*
 * Turns each remote service request status into its localized display string, one resource per
 * status value, so status labels follow the app's current language.
 */
using System;
using Resources;
using Cloud;

namespace Gandalf
{
    public static class RSRtatusExtensions
    {
        public static string ToLocalizedString(this RSRStatus status)
        {
            switch (status)
            {
                // Undefined has its own text rather than reaching the default, so a status that
                // was never set still displays.
                case RSRStatus.Undefined:
                    return Strings.RemoteOptimizationRSRStatusUndefined;
                case RSRStatus.Closed:
                    return Strings.RemoteOptimizationRSRStatusClosed;
                case RSRStatus.Failed:
                    return Strings.RemoteOptimizationRSRStatusFailed;
                case RSRStatus.Sent:
                    return Strings.RemoteOptimizationRSRStatusSent;
                case RSRStatus.Active:
                    return Strings.RemoteOptimizationRSRStatusActive;
                case RSRStatus.AutoClosed:
                    return Strings.RemoteOptimizationRSRStatusAutoClosed;
                case RSRStatus.SendPending:
                    return Strings.RemoteOptimizationRSRStatusSendPending;
                case RSRStatus.AutoReplySendPending:
                    return Strings.RemoteOptimizationRSRStatusAutoReplySendPending;
                default:
                    // A status with no case here throws, so every status value needs its own case
                    // and string resource.
                    throw new System.ArgumentOutOfRangeException();
            }
        }
    }
}
