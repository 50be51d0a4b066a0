/*
 * Two orientations, Horizontal 0 and Vertical 1; Horizontal is the default.
 */
namespace Gandalf.ViewModels
{
	public enum GNOrientation
	{
		Horizontal,
		Vertical
	}
}
