/*
 * Explicit values 0 to 2 in the order Sad, Neutral, Happy; Sad is the default.
 */
namespace Gandalf.ViewModels.FittingRating
{
	public enum FittingRatingSmileyEnums
	{
		Sad = 0,
		Neutral = 1,
		Happy = 2
	}
}
