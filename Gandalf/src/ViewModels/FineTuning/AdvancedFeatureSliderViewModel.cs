using System;
using Gandalf.Home;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.FineTuning
{
	/// <summary>
	/// VM for one advanced feature +/- slider
	/// </summary>
	public class AdvancedFeatureSliderViewModel : MvxViewModel
	{
		private bool hidden;
		private int steps = 0;
		private float defaultValue = 0.0f;
		private string title;
		private SliderViewModel advFeatureSlider;

		/// <summary>
		/// Is this slider hidden
		/// </summary>
		public bool Hidden
		{
			get
			{
				return hidden; 
			}
			set
			{
				if (hidden != value)
				{
					hidden = value;
					RaisePropertyChanged (() => Hidden);
				}
			}
		}

		/// <summary>
		/// Number of steps the slider should have
		/// </summary>
		public int Steps
		{
			get
			{
				return steps;
			}
			set
			{
				if (steps != value)
				{
					steps = value;
					RaisePropertyChanged (() => Steps);
				}
			}
		}

		/// <summary>
		/// Default value in 0-1 format. This decides the default position of the tick
		/// </summary>
		public float DefaultValue
		{
			get
			{
				return defaultValue;
			}
			set
			{
				// Any difference of at least float.Epsilon counts as a change, so this is almost
				// an exact comparison. For example, 0.5 against 0.5000001 still raises the
				// notification.
				if (Math.Abs (defaultValue - value) >= float.Epsilon)
				{
					defaultValue = value;
					RaisePropertyChanged (() => DefaultValue);
				}
			}
		}

		/// <summary>
		/// Override title
		/// </summary>
		public string Title
		{
			get
			{
				return title;
			}
			set
			{
				if (title != value)
				{  
					title = value;
					RaisePropertyChanged (() => Title);
				}
			}
		}

		/// <summary>
		/// Contained slider <see cref="SliderViewModel"/>
		/// </summary>
		public SliderViewModel AdvFeatureSlider
		{
			get{ return this.advFeatureSlider; }
			// Unlike the other setters, this raises a notification even when the same instance is
			// assigned again.
			set
			{ 
				advFeatureSlider = value;
				RaisePropertyChanged (() => AdvFeatureSlider);
			}
		}

		/// <summary>
		/// Font style of the title label of the containing control
		/// </summary>
		public FontStyle TitleFontStyle { get; set; } = SharedThemeManager.DarkTheme.FontStyles.BodyLeft;

		/// <summary>
		/// Initializes a new instance of the <see cref="AdvancedFeatureSliderViewModel"/> class.
		/// </summary>
		public AdvancedFeatureSliderViewModel ()
		{
			// Created at construction so bindings to AdvFeatureSlider never see null unless a
			// caller assigns null.
			AdvFeatureSlider = new SliderViewModel ();
		}
	}
}
