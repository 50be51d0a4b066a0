/*
 * Values run Worse 0, Same 1, Better 2, so comparing by integer value follows the same order.
 */
namespace Gandalf.ViewModels.FittingRating
{
	public enum FittingRatingCompareEnums
	{
		Worse,
		Same,
		Better
	}
}
