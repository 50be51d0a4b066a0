/*
 * Wave shapes for nature-sound animations: each subclass turns a position x into a vertical offset
 * by summing base-class SinEffect or CircEffect terms at the shared elapsed Time in seconds.
 * Subclasses with a changing envelope override PrepareAnimation, call the base first so Time is
 * current, then cache per-frame parameters that AnimatedValue reads. PrepareAnimation must
 * therefore run before a frame's points are sampled.
 */
namespace Gandalf.ViewModels.FineTuning
{
	/**
	* Overlays two sine waves
	*/
	class OceanAnimation : TSGNatureAnimation
	{
		public override float AnimatedValue(float x)
		{
			// The second wave has a negative speed, so it travels against the first and the sum
			// keeps changing shape.
			return SinEffect(Time, x, 0.168f, 0.31f, 0.4f, true, true) + SinEffect(Time, x, 0.024f, 0.138f, -0.04f, true, true);
		}
	}

	class BreakingWavesAnimation : TSGNatureAnimation
	{
		float wh;

		public override void PrepareAnimation(float volume = 1)
		{
			base.PrepareAnimation(volume);
			// Phase in 0..1 of a 13-second cycle.
			float percentageTotalTime = Time % 13 / 13; // 13 seconds animation
			// The crest height rises fast over the first 10% (540 * 0.1 = 54), then falls linearly
			// back to 0 over the remaining 90%; at phase 0.55 it is 54 * (1 - 0.5) = 27.
			if( percentageTotalTime < 0.1 )
			{
				wh = 540f * percentageTotalTime;
			}
			else
			{
				wh = 54f * (1 - (percentageTotalTime - 0.1f) / 0.9f);
			}
		}

		public override float AnimatedValue(float x)
		{
			// wh / 250 keeps the circular crest amplitude at most 54 / 250 = 0.216.
			return -0.05f + x * 0.1f + SinEffect(Time, x, 0.172f, 0.244f, 0.3f, false, true) + CircEffect( Time, x, wh / 250, 0.091f, -0.5f, true, true );
		}
	}

	class BeachSurfAnimation : TSGNatureAnimation
	{
		public override float AnimatedValue(float x)
		{
			return SinEffect(Time, x, 0.472f, 0.736f, 0.3f, true, false);
		}
	}

	class ShorelineAnimation : TSGNatureAnimation
	{
		float rotation;
		float waveWidth;
		float waveHeight;

		public override void PrepareAnimation(float volume = 1)
		{
			base.PrepareAnimation(volume);
			float percentageTotalTime = Time % 5 / 5; // 5 seconds animation
			// A triangle wave: phase 0.25 gives 0.5, phase 0.5 peaks at 1, and phase 0.75 gives 1
			// - (1.5 - 1) = 0.5.
			float returning = percentageTotalTime < 0.5f ? (percentageTotalTime / 0.5f) : (1 - (2 * percentageTotalTime - 1)); // convert first to 0 - 1 then to 1 - 0
			rotation = 0.1f * returning;
			waveWidth = 265 + 30 * returning;
			waveHeight = 5 + 71 * returning;
		}

		public override float AnimatedValue(float x)
		{
			// The linear term tilts the line about x = 0.5, where it is zero; the amplitude spans
			// 5/250 to 76/250 and the width 265/500 to 295/500.
			return -rotation + x * 2 * rotation + SinEffect(Time, x, waveHeight / 250, waveWidth / 500, 0.4f, false, true);
		}
	}

	class WaterCreekAnimation : TSGNatureAnimation
	{
		public override float AnimatedValue(float x)
		{
			// Rising base line plus a slow forward wave and a slight backward ripple.
			return -0.3f + x + SinEffect(Time, x, 0.064f, 0.18f, 1.3f, true, false) + SinEffect(Time, x, 0.024f, 0.138f, -0.2f, true, true);
		}
	}

	class CalmingWavesAnimation : TSGNatureAnimation
	{
		float waveHeight;

		public override void PrepareAnimation(float volume = 1)
		{
			base.PrepareAnimation(volume);
			float percentageTotalTime = Time % 17 / 17; // 17 seconds animation
			// Five 20% segments: hold at 11, rise to 34, fall to 11, rise to 43, fall to 11. At
			// phase 0.3 the local progress is 0.1 / 0.2 = 0.5, giving 11 + 0.5 * 23 = 22.5.
			if( percentageTotalTime < 0.2 )
			{
				percentageTotalTime /= 0.2f;
				waveHeight = 11;
			}
			else if( percentageTotalTime < 0.4 )
			{
				percentageTotalTime -= 0.2f;
				percentageTotalTime /= 0.2f;
				waveHeight = 11 + percentageTotalTime * 23;
			}
			else if (percentageTotalTime < 0.6)
			{
				percentageTotalTime -= 0.4f;
				percentageTotalTime /= 0.2f;
				waveHeight = 34 - percentageTotalTime * 23;
			}
			else if (percentageTotalTime < 0.8)
			{
				percentageTotalTime -= 0.6f;
				percentageTotalTime /= 0.2f;
				waveHeight = 11 + percentageTotalTime * 32;
			}
			else
			{
				percentageTotalTime -= 0.8f;
				percentageTotalTime /= 0.2f;
				waveHeight = 43 - percentageTotalTime * 32;
			}
		}

		public override float AnimatedValue(float x)
		{
			// The amplitude ranges from 11/250 = 0.044 to 43/250 = 0.172.
			return SinEffect(Time, x, waveHeight / 250, 0.5f, 0.4f, false, false );
		}
	}
}
