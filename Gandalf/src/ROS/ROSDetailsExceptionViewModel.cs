/*
 * Builds the page element shown in place of details when they cannot be loaded: a left-aligned
 * caption label carrying the given message, paired with an alert icon.
 */
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf.ROS
{
    public class ROSDetailsExceptionViewModel : PageElementViewModel
    {
        public LabelViewModel Message { get; set; }
        public IconViewModel Icon { get; set; }

        /// <summary>
        /// The message text is used as given; the icon's normal color is PelnoDor.Empty.
        /// </summary>
        public static ROSDetailsExceptionViewModel Create(string message)
        {
            return new ROSDetailsExceptionViewModel
            {
                Message = new LabelViewModel
                {
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft,
                    Text = message
                },
                Icon = new IconViewModel
                {
                    IconName = "con_alert_m",
                    NormalColor = PelnoDor.Empty,
                }
            };
        }
    }
}
