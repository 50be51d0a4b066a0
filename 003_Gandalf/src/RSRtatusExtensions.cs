using System;
using Resources;
using Cloud;

namespace Gandalf
{
    public static class RSRtatusExtensions
    {
        /// <summary>
        /// One text per RSR status; unlike the RFT and RFU mappings, an unknown value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string ToLocalizedString(this RSRStatus status)
        {
            switch (status)
            {
                case RSRStatus.RSR_STATUS_UNDEFINED:
                    return Strings.RemoteOptimizationRSRStatusUndefined;
                case RSRStatus.RSR_STATUS_CLOSED:
                    return Strings.RemoteOptimizationRSRStatusClosed;
                case RSRStatus.RSR_STATUS_FAILED:
                    return Strings.RemoteOptimizationRSRStatusFailed;
                case RSRStatus.RSR_STATUS_SENT:
                    return Strings.RemoteOptimizationRSRStatusSent;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }
    }
}
