/*
 * Extends the image page element with a card color and a background color, taken from the light
 * theme's Background2 and Background, both set through SetProperty.
 */
namespace Gandalf.ViewModels.Common.Pages
{
	public class CardImagePageElementViewModel : ImagePageElementViewModel
	{
		private PelnoDor cardColor = SharedThemeManager.LightTheme.Background2;
		private PelnoDor backgroundColor = SharedThemeManager.LightTheme.Background;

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
