/*
 * Three levels in increasing order, from Beginner 0 to Expert 2.
 */
namespace Gandalf.ViewModels.Nudging
{
	public enum NudgingChoice
	{
		Beginner,
		Intermediate,
		Expert
	}
}
