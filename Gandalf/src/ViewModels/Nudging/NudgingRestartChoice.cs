/*
 * Two restart options; ContinueFromWhereYouLeft is 0 and therefore the default.
 */
namespace Gandalf.ViewModels.Nudging
{
	public enum NudgingRestartChoice
	{
		ContinueFromWhereYouLeft,
		StartFromTheBeginning
	}
}
