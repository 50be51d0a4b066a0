using System;

namespace Gandalf.ViewModels.FineTuning
{
	/**
	 * Simulate nature wave motions.
	 * The time flows from a date the class is initialized
	 */
	public abstract class TSGNatureAnimation
	{
		/// <summary>
		/// Shared by all animations, so every subclass measures time from the first use of this
		/// class, not from its own creation.
		/// </summary>
		static readonly DateTime StartDate = DateTime.Now;

		protected float Volume { get; set; }
		protected float Time { get; set; }

		/// <summary>
		/// Call once per frame before sampling AnimatedValue; Time is seconds since StartDate, e.g.
		/// 2500 ms gives 2.5.
		/// </summary>
		public virtual void PrepareAnimation(float volume = 1f)
		{
			Volume = volume;
			Time = (float)(DateTime.Now.Subtract (StartDate).TotalMilliseconds / 1000);
		}

		public abstract float AnimatedValue( float x );

		// function to keep path connected backwards or forward
		protected float Pin(float position, bool pinLeft, bool pinRight )
		{
			// Scales the envelope with position: pinLeft lets it rise from 0 at position 0 to 1 at
			// 0.5, pinRight lets it fall back to 0 at position 1. Position 0.75 with pinRight
			// gives 2 - 1.5 = 0.5.
			float newX = 2 * position;
			//pin to zero (forward)
			if (newX < 1 && !pinLeft)
			{
				newX = 1;
			}
			else if(newX > 1) //pin backwards or forward
			{
				if (pinRight)
				{
					newX = 2 - newX;
				}
				else
				{
					newX = 1;
				}
			}

			return newX;
		}

		// sine type effect
		protected float SinEffect( float timeMS, float position, float amplitude, float waveWidth, float waveSpeed, bool pinLeft, bool pinRight )
		{
			return Pin(position, pinLeft, pinRight) * amplitude * (float) Math.Sin( position * Math.PI / waveWidth - waveSpeed * timeMS * Math.PI * 2 );
		}

		// circle type effect
		protected float CircEffect( float timeMS, float position, float amplitude, float waveWidth, float waveSpeed, bool pinLeft, bool pinRight )
		{
			// Half-circle arcs of radius waveWidth, alternating above and below the axis every 2 *
			// waveWidth, moving at waveSpeed per second.
			float moveX = waveSpeed * timeMS;
			float newX = position - moveX;
			float doubleW = waveWidth * 2;
			float W2 = doubleW * 2;
			float A = (amplitude * amplitude);
			float W = waveWidth * waveWidth;

			// Math.Sign yields 0 exactly on an arc boundary, flattening that sample.
			var signChange = Math.Sign(Math.Abs(newX % W2) - doubleW);
			var temp = (float) Math.Sqrt( A - Math.Pow(Math.Abs(newX % doubleW) - waveWidth, 2) * A / W );

			return Pin(position, pinLeft, pinRight) * signChange * temp;
		}
	}
}
