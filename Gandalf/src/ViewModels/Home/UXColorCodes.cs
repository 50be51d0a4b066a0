/*
 * Maps a mix-in state to a dark-theme color; both methods ignore the state and return fixed
 * colors.
 */
using Model;

namespace Gandalf.ViewModels.Home
{
    public class UXColorCodes
    {
        public static PelnoDor FromMixInTypeBrand(HIMixInState state)
        {
            return SharedThemeManager.DarkTheme.Brand;
        }

        public static PelnoDor FromMixInType(HIMixInState state)
		{
			return SharedThemeManager.DarkTheme.SliderStreamer;
		}
    }
}
