/*
 * Page element holding one message text, styled by default with the light theme's body font.
 */
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf.ROS
{
    public class ROSDetailsMessageViewModel : PageElementViewModel
    {
        public string Message
        {
            get;
            set;
        }

        public FontStyle MessageStyle
        {
            get;
            set;
        } = SharedThemeManager.LightTheme.FontStyles.BodyLeft;
    }
}
