/*
 * Wraps text and a font style in a label built once by the constructor. Text and BackgroundColor
 * raise no change notification.
 */
namespace Gandalf.ViewModels.Common.Pages
{
	public class ParagraphPageElementViewModel : PageElementViewModel
	{
		public PelnoDor BackgroundColor { get; set; } = SharedThemeManager.LightTheme.Background;

	    public ParagraphPageElementViewModel(string text, FontStyle style)
		{
			Text = new LabelViewModel()
			{
			    FontStyle = style,
				Text = text
			};
		}

		public LabelViewModel Text { get; set; }
	}
}
