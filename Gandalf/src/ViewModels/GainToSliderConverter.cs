/*
 * Turns each of the three GainInfo band gains into a slider fraction using (24 + gain) / 48, so
 * -24 gives 0, 0 gives 0.5 and 24 gives 1.
 */
using Model;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels
{
	public class GainToSliderConverter
	{
		public float Bass {get; private set;}
		public float Treble {get; private set;}
		public float Middle {get; private set;}

		public GainToSliderConverter(GainInfo GainInfo)
		{
			Bass = (24 + GainInfo.Bass) / 48.0f;
			Treble = (24 + GainInfo.Treble) / 48.0f;
			Middle = (24 + GainInfo.Middle) / 48.0f;
		}
	}
}
