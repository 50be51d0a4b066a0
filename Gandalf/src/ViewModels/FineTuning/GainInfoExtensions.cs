/*
 * Converts a GainInfo's bass, middle and treble integers to and from inverted 0..1 view values.
 * ToFloat sends MinValue to 1 and MaxValue to 0, and ToInt undoes it with rounding. The per-band
 * helpers apply these two conversions to each band.
 */
using System;
using Model;

namespace Gandalf.ViewModels.FineTuning
{
	public static class GainInfoExtensions
	{
		public static float ToFloat(this GainInfo info, int value)
		{
			// With range -10..10 and value 5, (5 + 10) / 20 = 0.75, so 0.25 is returned and the
			// top of the range sits at 0.
			float floatValue = (float) ((value - info.MinValue)) /(float)(info.MaxValue - info.MinValue);
			return 1.0f - floatValue;
		}
		
		/// <summary>
		/// Rounds to the nearest step, so a round trip keeps the value; 0.25 with range -10..10 gives
		/// (int)15 + -10 = 5.
		/// </summary>
		public static int ToInt(this GainInfo info, float value)
		{
			return (int)Math.Round((1.0f - value) * (info.MaxValue - info.MinValue)) + info.MinValue;
		}
		
		public static float GetBassViewValue(this GainInfo info)
		{
			return info.ToFloat(info.Bass);
		}
		
		public static float GetMiddleViewValue(this GainInfo info)
		{
			return info.ToFloat(info.Middle);
		}
		
		public static float GetTrebleViewValue(this GainInfo info)
		{
			return info.ToFloat(info.Treble);
		}
		
		public static void SetValuesFromUI(this GainInfo info, float bass, float middle, float treble)
		{
			info.Bass = info.ToInt(bass);
			info.Middle = info.ToInt(middle);
			info.Treble = info.ToInt(treble);
		}

	}
}
