/*
 * Holds one float Value that implementers make readable and writable.
 */
namespace Gandalf.Views.SoundEnhancer
{
	public interface ISEModel
	{
        float Value { get; set; }
    }
}
