/*
 * Picks the title and button text for a remote update offer by its type. An RFT the app has
 * already accepted and applied gets "Roll back" in both places; other RFTs and every RFU use
 * localized resource strings.
 */
using System;
using Resources;
using Cloud;

namespace Gandalf
{
    public static class RFXInfoExtensions
    {
        public static string GetLocalizedTitleText(this RFXInfo info)
        {
            switch (info.Type)
            {
                case RFXType.RFT:
                    // Only this status switches to the roll-back title; any other RFT status falls
                    // through to the update title.
                    if (info.RFTStatus == RFTStatus.AcceptedAndAppliedByApp)
                        return "Roll back";

                    return Strings.RemoteOptimizationRFTUpdateTitle;
                case RFXType.RFU:
                    return Strings.RemoteOptimizationRFUUpdateTitle;
                // Types other than RFT and RFU throw IndexOutOfRangeException.
                default:
                    throw new IndexOutOfRangeException();
            }
        }

        public static string GetLocalizedCommandText(this RFXInfo info)
        {
            switch (info.Type)
            {
                case RFXType.RFT:
                    // Same check as the title, so the button and title agree for an applied RFT.
                    if (info.RFTStatus == RFTStatus.AcceptedAndAppliedByApp)
                        return "Roll back";
                    
                    return Strings.RemoteOptimizationRFXDetailsButtonApply;

                case RFXType.RFU:
                    return Strings.RemoteOptimizationRFXDetailsButtonApply;
                default:
                    throw new IndexOutOfRangeException();
            }
        }
    }
}
