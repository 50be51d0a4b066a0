/*
 * Declares a check of whether a nudge item counts as featured.
 */
using Gandalf.Nudging;

namespace Gandalf.Helpers
{
    public interface IFeatureFilterHelper
    {
        bool IsItemFeatured(NudgeInformation item);
    }
}
