using System;

namespace Gandalf.ViewModels.FineTuning
{
	/// <summary>
	/// Visibility of TSG Controls
	/// The Integer representation is a binary representation to be used with bitwise operators
	/// &amp;:  ((TSGControlVisible) visible &amp; TSGControlVisible.Noise) == TSGControlVisible.Noise
	/// |:  TSGControlVisible.Noise | TSGControlVisible.NatureSounds
	/// ~:  ~((TSGControlVisible) visible &amp; TSGControlVisible.Noise) != TSGControlVisible.Noise
	/// </summary>
	[Flags]
	public enum TSGControlVisible
	{
		/// <summary>
		/// Each member is one bit so visibilities can be combined, e.g. Noise | VolumeControl = 33;
		/// no member means zero, nothing visible.
		/// </summary>
		Noise = 0b000001, // = 1
		NatureSounds = 0b000010, // = 2
		AmplitudeModulation = 0b000100, // = 4
		LowFrequence = 0b001000, // = 8
		HighFrequence = 0b010000, // = 16
		VolumeControl = 0b100000, // = 32
	}
}
