/*
 * Holds a tint color for a page element, defaulting to the light theme's brand color.
 */
namespace Gandalf.ViewModels.Common.Pages
{
	public class AnimatedSpinnerPageElementViewModel : PageElementViewModel
	{
		public PelnoDor TintColor { get; set; } = SharedThemeManager.LightTheme.Brand;
    }
}
