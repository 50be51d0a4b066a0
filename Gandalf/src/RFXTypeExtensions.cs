/*
 * Gives the localized title for an RFX type from the same resource strings as
 * GetLocalizedTitleText, but without that method's special case for an applied RFT.
 */
using System;
using Resources;
using Cloud;

namespace Gandalf
{
    public static class RFXTypeExtensions
    {
        public static string ToLocalizedName(this RFXType t)
        {
            // Only RFT and RFU have titles; other values throw IndexOutOfRangeException.
            switch (t)
            {
                case RFXType.RFT:
                    return Strings.RemoteOptimizationRFTUpdateTitle;
                case RFXType.RFU:
                    return Strings.RemoteOptimizationRFUUpdateTitle;
                default:
                    throw new IndexOutOfRangeException();
            }
        }
    }
}
