/*
 * Models a caption-and-value row for received content, with a left-aligned caption, a
 * right-aligned value and a background color. The font styles are read once from the light theme
 * when the class is initialized, and a null background falls back to the message header color.
 */
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf.ROS.Common
{
    public class ReceivedPageElementViewModel : PageElementViewModel
    {
        static readonly FontStyle CaptionFontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft;
        static readonly FontStyle TextFontStyle = SharedThemeManager.LightTheme.FontStyles.BodyRight;

        private LabelViewModel _caption;
        private LabelViewModel _text;
        private PelnoDor _backgroundColor;
        /// <summary>
        /// Sets values through the properties, so each assignment goes through SetProperty.
        /// </summary>
        public ReceivedPageElementViewModel(string caption = null, string text = null, PelnoDor? backgroundColor = null)
        {
            Caption = new LabelViewModel { Text = caption, FontStyle = CaptionFontStyle };
            Text = new LabelViewModel { Text = text, FontStyle = TextFontStyle };
            BackgroundColor = backgroundColor ?? RosStylingHelper.MessageHeaderBackgroundColor;
        }

        public LabelViewModel Caption
        {
            get { return _caption; }
            set { SetProperty(ref _caption, value); }
        }

        public LabelViewModel Text
        {
            get { return _text; }
            set { SetProperty(ref _text, value); }
        }

        public PelnoDor BackgroundColor
        {
            get { return _backgroundColor; }
            set { SetProperty(ref _backgroundColor, value); }
        }
    }
}
