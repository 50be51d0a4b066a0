/*
 * One cutoff-frequency option: a label resource key, the value written to instruments, a 0–1
 * slider position, and the side or sides it applies to.
 */
namespace Gandalf.ViewModels.FineTuning
{
    public class TSGFrequenceValue
    {
        public string ValueKey { get; set; }
        public string Value { get; set; }
        public float Position { get; set; }
        public TSGFrequenceSide Side { get; set; }
    }
}
