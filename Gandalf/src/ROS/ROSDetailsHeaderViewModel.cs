/*
 * Page element showing a field name with its text, using the light theme's toolbar-action font for
 * the title and its body font for the text by default.
 */
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf.ROS
{
    public class ROSDetailsHeaderViewModel : PageElementViewModel
    {
        public string FieldName
        {
            get;
            set;
        }
        public string FieldText
        {
            get;
            set;
        }
        public FontStyle TitleStyle
        {
            get;
            set;
        } = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveLeft;
        public FontStyle BodyStyle
        {
            get;
            set;
        } = SharedThemeManager.LightTheme.FontStyles.BodyLeft;
    }
}
