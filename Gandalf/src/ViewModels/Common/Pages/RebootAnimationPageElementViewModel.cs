/*
 * Holds a video clip string plus card and background colors, which default to the light theme's
 * Background2 and Background; every setter goes through SetProperty.
 */
namespace Gandalf.ViewModels.Common.Pages
{
	public class RebootAnimationPageElementViewModel : PageElementViewModel
	{
		private string videoClip;
		private PelnoDor cardColor = SharedThemeManager.LightTheme.Background2;
		private PelnoDor backgroundColor = SharedThemeManager.LightTheme.Background;

		public string VideoClip
		{
			get { return videoClip; }
			set	{ SetProperty(ref videoClip, value); }
		}

		public PelnoDor CardColor
		{
			get { return cardColor; }
			set { SetProperty(ref cardColor, value); }
		}

		public PelnoDor BackgroundColor
		{
			get { return backgroundColor; }
			set { SetProperty(ref backgroundColor, value); }
		}

	}
}
