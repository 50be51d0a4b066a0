/*
 * Holds the drawing settings for one ring of the animated alert: stroke colour, stroke width,
 * radius and the largest scale the ring grows to. The colour, width and scale setters report each
 * change through PropertyChanged so a bound view can redraw.
 */
namespace Gandalf.ViewModels.Common
{
    using MvvmCross.Core.ViewModels;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using global::Common;

	public class AnimatedAlertRingViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling property's name, so a setter such as StrokeWidth
		/// passes "StrokeWidth" without a string literal.
		/// </summary>
		void OnPropertyChanged([CallerMemberName]string name = null)
		{
			this.PropertyChanged.Raise(this, name);
		}

		PelnoDor strokeColor;
		public PelnoDor StrokeColor
		{
			get { return strokeColor; }
			set
			{
				strokeColor = value;
				OnPropertyChanged();
			}
		}

		float strokeWidth;
		public float StrokeWidth 
		{
			get { return strokeWidth; }
			set
			{
				strokeWidth = value;
				OnPropertyChanged();
			}
		}

		float radius;
		public float Radius 
		{
			get { return radius; }
			set 
			{
				radius = value;
			}
		}

		float maxScale;
		public float MaxScale 
		{
			get { return maxScale; }
			set 
			{ 
				maxScale = value;
				OnPropertyChanged();
			}
		}
	}
}
