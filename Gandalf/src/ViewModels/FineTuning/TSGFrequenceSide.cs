/*
 * Three sides, Left, Right and Both, with values 0 to 2.
 */
namespace Gandalf.ViewModels.FineTuning
{
	public enum TSGFrequenceSide
	{
		Left,
		Right,
		Both
	}
}
