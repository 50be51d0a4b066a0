/*
 * Presents one sound-enhancer feature as a list of option view models bound to a slider. After
 * every change to Values, ApplyStatesToSlider spaces the options evenly from 0 to 1 into
 * Slider.DefaultValues, so option index and slider position index match. Setting DefaultValue or
 * SelectedValue finds the first option whose FeatureValues contain that name and moves
 * Slider.DefaultValue or Slider.Value to its position. The Select command takes an option index,
 * stores that option's first value name, hands it to the owner's SetSEFeature and records a
 * tracking event for three feature names.
 */
using Gandalf.Home;
using Gandalf.ViewModels.Common;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Gandalf.ViewModels.FineTuning
{
	public class SEFeatureViewModel : MvvmCross.Core.ViewModels.MvxViewModel
	{
		private string defaultValue;
		private string selectedValue;
		private string featureName;
		private bool visible = true;
		private bool enabled = true;
		private ObservableCollection<SEFeatureValueViewModel> values = new ObservableCollection<SEFeatureValueViewModel>();
		private ObservableCollection<SEFeatureValueViewModel> notused = new ObservableCollection<SEFeatureValueViewModel>();
		private MvvmCross.Core.ViewModels.MvxCommand<int> select;

		private FineTuningViewModel owner = null;
		public LabelViewModel Title { get; private set; }

		public string DefaultValue {
			get
			{
				return this.defaultValue;
			}
			set
			{
				if (base.SetProperty(ref this.defaultValue, value, nameof(DefaultValue)))
					this.UpdateDefaultValue();
			}
		}

		public string SelectedValue
		{
			get
			{
				return this.selectedValue;
			}
			set
			{
				if (base.SetProperty(ref this.selectedValue, value, nameof(SelectedValue)))
					UpdateCurrentValue();
			}
		}

		/// <summary>
		/// Flags exactly one option as default, the first whose FeatureValues contain defaultValue,
		/// and copies its position to Slider.DefaultValue, or -1 when DefaultValues is missing or
		/// too short. With no matching option, the flags and slider default are left as they are.
		/// UpdateCurrentValue runs last so a rebuilt position array also re-places the current
		/// value.
		/// </summary>
		private void UpdateDefaultValue()
		{
			var selectedValue = this.values.FirstOrDefault(e => e.FeatureValues.Contains(this.defaultValue));
			if (selectedValue != null)
			{
				foreach (var value in this.values)
					value.DefaultValue = value == selectedValue;

				int index = this.values.IndexOf(selectedValue);
				if (Slider.DefaultValues != null && index < Slider.DefaultValues.Length && index >= -1)
					Slider.DefaultValue = Slider.DefaultValues[index];
				else
					Slider.DefaultValue = -1;
			}

			UpdateCurrentValue();
		}

		/// <summary>
		/// Moves Slider.Value to the position of the first option containing selectedValue; with no
		/// match, or no position at that index, the slider keeps its current value.
		/// </summary>
		private void UpdateCurrentValue()
		{
			var selectedValue = this.values.FirstOrDefault(e => e.FeatureValues.Contains(this.selectedValue));
			if (selectedValue != null)
			{
				int index = this.values.IndexOf(selectedValue);
				if (index >= 0 && Slider.DefaultValues != null && index < Slider.DefaultValues.Length)
					Slider.Value = Slider.DefaultValues[index];
			}
		}

		/// <summary>
		/// Runs on every change to Values and once when a new collection is assigned. The default
		/// index here comes from the options' old DefaultValue flags; UpdateDefaultValue then
		/// re-derives it from the defaultValue name and has the final say.
		/// </summary>
		private void ApplyStatesToSlider(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			float pos = 0;
			int defaultIndex = -1;

			var values = new float[this.Values.Count];
			// With one option or none the loop is skipped, which avoids dividing by zero; a single
			// option gets position 0 and defaultIndex stays -1.
			if (this.Values.Count > 1)
			{
				foreach (var item in this.Values)
				{
					if (item.DefaultValue)
						defaultIndex = (int) pos;
						
					// pos is read before it is incremented, so four options get 0, 1/3, 2/3 and 1.
					values[(int) pos] = (pos++) / (values.Length-1);
				}
			}

			this.Slider.DefaultValues = values;

			if (defaultIndex != -1)
				this.Slider.DefaultValue = values[defaultIndex];
			else
				this.Slider.DefaultValue = -1;

			this.UpdateDefaultValue();
		}

		public bool Visible
		{
			get
			{
				return visible;
			}

			set
			{
				SetProperty(ref visible , value);
			}
		}

		public bool Enabled
		{
			get
			{
				return this.enabled;
			}
			set
			{
				if (SetProperty(ref this.enabled, value))
					this.Slider.Enabled = value;
			}
		}

		public string FeatureName
		{
			get
			{
				return this.featureName;
			}
			set
			{
				SetProperty(ref this.featureName, value);
			}
		}

		public ObservableCollection<SEFeatureValueViewModel> Values
		{
			get 
			{
				return this.values;

			}
			set
			{
				// A reference comparison, so assigning the same collection does nothing. The old
				// collection is unsubscribed so its later edits no longer move this slider, and
				// the new one is applied at once through a Reset event.
				if (this.values != value)
				{
					if (this.values != null)
						this.values.CollectionChanged -= this.ApplyStatesToSlider;

					this.values = value;
					
					if(this.values != null)
					{
						this.values.CollectionChanged += this.ApplyStatesToSlider;
						this.ApplyStatesToSlider(this.values, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
					}
					// The field is already the new collection, so the change is announced here.
					RaisePropertyChanged(() => Values);
				}
			}
		}

		public SliderViewModel Slider { get; private set; }

		public MvvmCross.Core.ViewModels.IMvxCommand Select
		{
			get
			{
				return this.select;
			}
		}

		/// <summary>
		/// Writes the field rather than SelectedValue, so no SelectedValue change is raised and
		/// UpdateCurrentValue does not run; the slider is moved here instead. An index outside
		/// Values throws before the owner is told. Pnr.Mode and WindNoiseReduction both report
		/// NoiseChanged, Speech.Focus reports SpeechFocusChanged, and other names are not tracked.
		/// </summary>
		private void ValueSelected(int index)
		{
			this.selectedValue = this.Values[index].FeatureValues[0];
			owner.SetSEFeature(this.featureName, this.selectedValue);
		
			if (Slider.DefaultValues != null && index < Slider.DefaultValues.Length && index >= 0)
				Slider.Value = Slider.DefaultValues[index];

			if (featureName == "Pnr.Mode")
				global::Common.Tracking.SoundEnhancerTracker.NoiseChanged(selectedValue, (uint)owner.ProgramManager.GetCurrentSelectedProgramIndex().Value, owner.ProgramManager.GetCurrentSelectedEnvironmentID(), owner.ProgramManager.IsInFavorite, "SmartPhone");
			else if (featureName == "Speech.Focus")
				global::Common.Tracking.SoundEnhancerTracker.SpeechFocusChanged(selectedValue, (uint)owner.ProgramManager.GetCurrentSelectedProgramIndex().Value, owner.ProgramManager.GetCurrentSelectedEnvironmentID(), owner.ProgramManager.IsInFavorite, "SmartPhone");
			else if (featureName == "WindNoiseReduction")
				global::Common.Tracking.SoundEnhancerTracker.NoiseChanged(selectedValue, (uint)owner.ProgramManager.GetCurrentSelectedProgramIndex().Value, owner.ProgramManager.GetCurrentSelectedEnvironmentID(), owner.ProgramManager.IsInFavorite, "SmartPhone");

		}

		public SEFeatureViewModel(FineTuningViewModel owner)
		{

			this.owner = owner;
			this.select = new MvvmCross.Core.ViewModels.MvxCommand<int>(this.ValueSelected);
			this.Title = new LabelViewModel { FontStyle = SharedThemeManager.DarkTheme.FontStyles.BodyRight };
			this.Slider = new SliderViewModel { BackgroundColor = SharedThemeManager.Theme.SliderTrack, HighlightedColor = SharedThemeManager.Theme.Background3, DisabledColor = SharedThemeManager.Theme.SliderTrack, ThumbColor = SharedThemeManager.Theme.Background3 };
			// Slider is created before this subscription because every collection change writes to
			// it.
			this.values.CollectionChanged += this.ApplyStatesToSlider;
		}
	}
}
