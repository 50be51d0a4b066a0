/*
 * Twelve content modes, three scaling modes followed by nine alignments, with values 0 to 11.
 */
namespace Gandalf.ViewModels
{
	public enum ViewContentMode
	{
		ScaleToFill,
		ScaleAspectFit,
		ScaleAspectFill,
		Center,
		Top,
		Bottom,
		Left,
		Right,
		TopLeft,
		TopRight,
		BottomLeft,
		BottomRight
	}
}
