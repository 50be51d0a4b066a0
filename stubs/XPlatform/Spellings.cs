// The app's code spells the cloud SDK's namespaces two ways. Its types stand under the other
// spelling in this stand-in; the projects whose files name these namespaces import those
// project-wide. Each namespace holds one type, so that it exists for the files that name it.
namespace CyveZo.XPlatform.CloudCommonData
{
    public static class ConsentStatus
    {
        public const ReSound.XPlatform.CloudCommonData.ConsentStatus Expired = ReSound.XPlatform.CloudCommonData.ConsentStatus.Expired;
    }
}

namespace CyveZo.XPlatform.CloudCommonData.Models
{
    internal static class Spelling { }
}

namespace CyveZo.XPlatform.CommonDataFormatAPI.Models
{
    internal static class Spelling { }
}

namespace CyveZo.XPlatform.BleIdentifier
{
    internal static class Spelling { }
}
