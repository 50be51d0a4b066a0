using Gandalf.Nudging;
using Gandalf.ROS.Common;
using Newtonsoft.Json;

namespace Gandalf.Managers.CustomBrandManager
{
    /// <summary>
    /// Singleton to handle custom branding.
    /// For Dev, enabling custom branding is done here.
    /// For Manu, follow steps that are writeen in Wiki.
    /// </summary>
    public interface ICustomBrandManager
    {
        /// <summary>
        /// Use to set the branding colors
        /// </summary>
        void UseColors();
        void SetColors(CustomColors newColor);
        CustomColors GetColors();
    }
}
