/*
 * Ten icon size variants with implicit values from Icon 0 through IconMuted 9.
 */
namespace Gandalf.ViewModels
{
	public enum IconSize
	{
		Icon,
		IconSelected,
		IconLarge,
		IconLargeSelected,
		IconSmall,
		IconVerySmall,
		IconExtraSmall,
		IconBackground,
		IconDisabled,
		IconMuted
	}
}
