/*
 * Holds a background color (the light theme's Element color) and a height (default 1); both
 * setters raise PropertyChanged on every assignment, even when the value is unchanged.
 */
namespace Gandalf.ViewModels.Common.Pages
{
	public class DividerPageElementViewModel : PageElementViewModel
	{
		private PelnoDor backgroundColor = SharedThemeManager.LightTheme.Element;
		private float height = 1f;

		public PelnoDor BackgroundColor
		{
			get
			{
				return backgroundColor;
			}
			set
			{
				backgroundColor = value;
				RaisePropertyChanged<PelnoDor>(() => BackgroundColor);
			}
		}

		public float Height
		{
			get
			{
				return height;
			}
			set
			{
				height = value;
				RaisePropertyChanged<float>(() => Height);
			}
		}

		public DividerPageElementViewModel()
		{
			
		}
	}
}
