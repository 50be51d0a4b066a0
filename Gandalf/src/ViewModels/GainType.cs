/*
 * Three gain bands with values Treble 0, Middle 1 and Bass 2.
 */
namespace Gandalf.ViewModels
{
	public enum GainType
	{
		Treble,
		Middle,
		Bass
	}
}
