/*
 * Shows the tinnitus-related settings stored in a favorite as read-only controls. The constructor
 * builds every label, step indicator and button group up front. ReflectFromFavorite later looks up
 * the favorite's program on the current hearing instrument and writes the stored values into those
 * controls. It also sets the Visibility flags that tell the view which groups to show. The
 * natucyveZo group and the low/high frequency pair are never shown together: the first needs a
 * value other than "Off" or blank, and the second needs exactly that.
 */
using System;
using System.Collections.Generic;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.FineTuning;
using Gandalf.ViewModels.FineTuning.DAO;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Resources;
using static Gandalf.SharedThemeManager;

namespace Gandalf.ViewModels.Favorites
{
	public class TSGFavoriteDetailsViewModel : MvxViewModel
	{
		private LabelViewModel headline;
		/// <summary>
		/// Bit flags built by ReflectFromFavorite, with one flag per control group the view should
		/// show.
		/// </summary>
		private TSGControlVisible visibility;
		private LabelViewModel lowFrequencyLabel;
		private LabelViewModel lowFrequencyValueLabel;
		private StepIndicator lowFrequency;
		private LabelViewModel highFrequencyLabel;
		private LabelViewModel highFrequencyValueLabel;
		private StepIndicator highFrequency;
		private LabelViewModel amplitudeLabel;
		private LabelViewModel amplitudeValueLabel;
		private TSGAmplitudeViewModel amplitude;
		private LabelViewModel natucyveZoLabel;
		private LabelViewModel natucyveZoValueLabel;
		private TSGNaturalSoundsViewModel natucyveZos;

		public TSGFavoriteDetailsViewModel()
		{
			// Starts with no flag set, so nothing is shown until ReflectFromFavorite runs.
			this.visibility = 0;
			this.headline = new LabelViewModel {
				Text = Strings.FineTuneSwitchButtonTitleTinnitusManager,
				FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft
			};
			// These calls create every field that ReflectFromFavorite writes into, so that method
			// must only be called on a constructed instance.
			SetupFrequency ();
			SetupAmplitudeModulation ();
			SetupNatucyveZos ();
		}

		private void SetupFrequency()
		{
			this.lowFrequencyLabel = new LabelViewModel {
				Text = Strings.FavoritesDetailsTsgLowpassCutoffFreq,
				FontStyle = LightTheme.FontStyles.SmartButtonActiveCenter
			};
			this.lowFrequencyValueLabel = new LabelViewModel {
				FontStyle = LightTheme.FontStyles.SmartButtonActiveCenter
			};
			this.lowFrequency = new StepIndicator();

			this.highFrequencyLabel = new LabelViewModel {
				Text = Strings.FavoritesDetailsTsgHighpassCutoffFreq,
				FontStyle = LightTheme.FontStyles.SmartButtonActiveCenter
			};
			this.highFrequencyValueLabel = new LabelViewModel {
				FontStyle = LightTheme.FontStyles.SmartButtonActiveCenter
			};
			this.highFrequency = new StepIndicator();
		}

		private void SetupAmplitudeModulation()
		{
			this.amplitudeLabel = new LabelViewModel {
				Text = Strings.TsgFrequencyModulationSoundVariationLabel,
				FontStyle = LightTheme.FontStyles.SmartButtonActiveCenter
			};
			this.amplitudeValueLabel = new LabelViewModel {
				Text = Strings.TsgFrequencyModulationPitchLabel,
				FontStyle = LightTheme.FontStyles.SmartButtonActiveCenter
			};
			this.amplitude = new TSGAmplitudeViewModel (null);
			// Each button gets the theme's element color and is marked enabled but not
			// interactive. ReflectFromFavorite later only changes which button is Selected.
			foreach (var amplButton in this.amplitude.Buttons)
			{
				amplButton.NormalColor = LightTheme.Element;
				amplButton.Enabled = true;
				amplButton.Interactive = false;
			}
		}

		private void SetupNatucyveZos()
		{
			this.natucyveZoLabel = new LabelViewModel {
				Text = Strings.FavoritesDetailsTsgNatucyveZos,
				FontStyle = LightTheme.FontStyles.SmartButtonActiveCenter
			};
			NatucyveZoValueLabel = new LabelViewModel {
				FontStyle = LightTheme.FontStyles.SmartButtonActiveCenter
			};

			this.natucyveZos = new TSGNaturalSoundsViewModel(null);
			// Prepared the same way as the amplitude buttons, with a fixed color, enabled and not
			// interactive.
			foreach (var natureButton in this.natucyveZos.Buttons)
			{
				natureButton.NormalColor = LightTheme.Element;
				natureButton.Enabled = true;
				natureButton.Interactive = false;
			}
		}

		/// <summary>
		/// Setting this raises a change notification only when the flag combination differs from
		/// the current one.
		/// </summary>
		public TSGControlVisible Visibility
		{
			get { 
				return this.visibility;
			}
			set {
				if (this.SetProperty(ref this.visibility, value)) {
				}
			}
		}

		public LabelViewModel Headline
		{
			get { 
				return this.headline;
			}
			set {
				if (this.SetProperty(ref this.headline, value)) {
				}
			}
		}

		public LabelViewModel LowFrequencyLabel
		{
			get { 
				return this.lowFrequencyLabel;
			}
			set {
				if (this.SetProperty(ref this.lowFrequencyLabel, value)) {
				}
			}
		}

		public LabelViewModel LowFrequencyValueLabel
		{
			get { 
				return this.lowFrequencyValueLabel;
			}
			set {
				if (this.SetProperty(ref this.lowFrequencyValueLabel, value)) {
				}
			}
		}

		public StepIndicator LowFrequency
		{
			get { 
				return this.lowFrequency;
			}
			set {
				if (this.SetProperty(ref this.lowFrequency, value)) {
				}
			}
		}

		public LabelViewModel HighFrequencyLabel
		{
			get { 
				return this.highFrequencyLabel;
			}
			set {
				if (this.SetProperty(ref this.highFrequencyLabel, value)) {
				}
			}
		}

		public LabelViewModel HighFrequencyValueLabel
		{
			get { 
				return this.highFrequencyValueLabel;
			}
			set {
				if (this.SetProperty(ref this.highFrequencyValueLabel, value)) {
				}
			}
		}

		public StepIndicator HighFrequency
		{
			get { 
				return this.highFrequency;
			}
			set {
				if (this.SetProperty(ref this.highFrequency, value)) {
				}
			}
		}

		public LabelViewModel AmplitudeLabel
		{
			get { 
				return this.amplitudeLabel;
			}
			set {
				if (this.SetProperty(ref this.amplitudeLabel, value)) {
				}
			}
		}

		public LabelViewModel AmplitudeValueLabel
		{
			get { 
				return this.amplitudeValueLabel;
			}
			set {
				if (this.SetProperty(ref this.amplitudeValueLabel, value)) {
				}
			}
		}

		public TSGAmplitudeViewModel Amplitude
		{
			get { 
				return this.amplitude;
			}
			set {
				if (this.SetProperty(ref this.amplitude, value)) {
				}
			}
		}

		public LabelViewModel NatucyveZoValueLabel
		{
			get { 
				return this.natucyveZoValueLabel;
			}
			set {
				if (this.SetProperty(ref this.natucyveZoValueLabel, value)) {
				}
			}
		}

		public LabelViewModel NatucyveZoLabel
		{
			get { 
				return this.natucyveZoLabel;
			}
			set {
				if (this.SetProperty(ref this.natucyveZoLabel, value)) {
				}
			}
		}

		/// <summary>
		/// Exposes the natucyveZos field under a singular name.
		/// </summary>
		public TSGNaturalSoundsViewModel NatucyveZo
		{
			get { 
				return this.natucyveZos;
			}
			set {
				if (this.SetProperty(ref this.natucyveZos, value)) {
				}
			}
		}

		internal void ReflectFromFavorite(Favorite favorite)
		{
			// Flags are ORed into this local and assigned once at the end. If the program has no
			// enabled high-level tinnitus features, Visibility ends as no flag set, while the
			// labels keep whatever text they had before.
			TSGControlVisible visible = 0;

			// Resolves the hearing model singleton from the MvvmCross container and reads the
			// favorite's program from the instrument with the best available state.
			IHearingModel model = Mvx.GetSingleton<IHearingModel> ();
			IHearingSystem system = model.CurrentHearingSystem;
			IHearingInstrument instrument = system.GetHearingInstrumentWithBestAvailableState ();

			IProgram program = instrument.GetProgramForIndex ((ProgramIndex)favorite.ProgramIndex);

			// Every group below is shown only when the program has at least one enabled high-level
			// tinnitus feature.
			if (program.AnyEnabledHighLevelTinnitusManagerFeatures ()) {

				var lowPassValue = favorite.LowpassCutoffFrequency;
				var highPassValue = favorite.HighpassCutoffFrequency;
				var naturalSoundsValue = favorite.NatureSoundsUnified;
				var amplitudeValue = favorite.AmplitudeModulation;

				// Needs a value that is neither "Off" nor blank, and the program must also define
				// a default for the feature. Without a default, the group stays hidden even if the
				// favorite stores a value.
				if (!string.Equals (naturalSoundsValue, "Off") && !string.IsNullOrWhiteSpace (naturalSoundsValue) && program.GetDefaultFeatureValueNameForFeatureWithName ("Tsg.NaturalSound") != null) {
					visible |= TSGControlVisible.NatureSounds;

					foreach (var natucyveZosButton in this.natucyveZos.Buttons) {
						// Only buttons whose Value equals the stored value are selected. A stored
						// value that matches no button leaves all of them unselected.
						natucyveZosButton.Selected = naturalSoundsValue == natucyveZosButton.Value;
						natucyveZosButton.BackgroundImage = "";
					}

					var naturalSound = TSGNaturalSoundsViewModel.FindFeatureForValue (naturalSoundsValue);

					natucyveZoValueLabel.Text = "";
				}

				// Independent of the other groups. A non-blank stored value plus a program default
				// for the feature is enough to show it.
				if (!string.IsNullOrWhiteSpace (amplitudeValue) && program.GetDefaultFeatureValueNameForFeatureWithName ("Tsg.AmplitudeModulationAttenuation") != null) {
					visible |= TSGControlVisible.AmplitudeModulation;

					foreach (var amplButton in this.amplitude.Buttons) {
						amplButton.Selected = amplitudeValue == amplButton.Value;
					}

					// The stored value is used directly as a key into ValueToLabelKey, and the
					// resulting resource key gives the localized text.
					amplitudeValueLabel.Text = Strings.ResourceManager.GetString (TSGAmplitudeViewModel.ValueToLabelKey [amplitudeValue]);
				}

				// If Natural sounds is off, show Low/High frequencies
				if (!string.IsNullOrWhiteSpace(lowPassValue) && !string.IsNullOrWhiteSpace(highPassValue) && (string.Equals(naturalSoundsValue, "Off") || string.IsNullOrWhiteSpace(naturalSoundsValue)))
				{
					// The frequency table depends on whether the instrument's gain info reports
					// IsD1.
					var tsgFrequencies = instrument.GainInfo.IsD1 ? TSGNoiseViewModel.TSGFrequencyValuesD1 : TSGNoiseViewModel.TSGFrequencyValuesP6;

					visible |= TSGControlVisible.LowFrequence;
					visible |= TSGControlVisible.HighFrequence;

					// The highpass list takes entries marked Left or Both, and the lowpass list
					// takes entries marked Right or Both. Step indices below are positions within
					// these filtered lists, not within the full table.
					List<TSGFrequenceValue> highFreqValues = tsgFrequencies.FindAll(e => e.Side == TSGFrequenceSide.Left || e.Side == TSGFrequenceSide.Both);
					List<TSGFrequenceValue> lowFreqValues = tsgFrequencies.FindAll(e => e.Side == TSGFrequenceSide.Right || e.Side == TSGFrequenceSide.Both);

					// The program's default cutoff values, which are matched against the same
					// filtered lists to place the default tick.
					var highDefault = program.GetDefaultFeatureValueNameForFeatureWithName ("Tsg.HighpassCutoffFrequency");
					var lowDefault = program.GetDefaultFeatureValueNameForFeatureWithName ("Tsg.LowpassCutoffFrequency");

					// FindIndex returns -1 when the stored value is not in the list; the value
					// label below is then left blank.
					int highCurrent = highFreqValues.FindIndex(e => e.Value == highPassValue);
					int lowCurrent = lowFreqValues.FindIndex(e => e.Value == lowPassValue);
					int highDefaultIndex = highFreqValues.FindIndex(e => e.Value == highDefault);
					int lowDefaultIndex = lowFreqValues.FindIndex(e => e.Value == lowDefault);

					// Steps is the size of the filtered list. For example, if the list has 6
					// entries and the stored value is the third, Steps is 6 and SelectedStep is 2.
					// Both SelectedStep and DefaultStep become -1 when their value is not found in
					// the list.
					highFrequency.Steps = highFreqValues.Count;
					highFrequency.SelectedStep = highCurrent;
					highFrequency.DefaultStep = highDefaultIndex;
					highFrequencyValueLabel.Text = highCurrent >= 0 ? Strings.ResourceManager.GetString (highFreqValues [highCurrent].ValueKey) : "";

					lowFrequency.Steps = lowFreqValues.Count;
					lowFrequency.SelectedStep = lowCurrent;
					lowFrequency.DefaultStep = lowDefaultIndex;
					lowFrequencyValueLabel.Text = lowCurrent >= 0 ? Strings.ResourceManager.GetString (lowFreqValues [lowCurrent].ValueKey) : "";

					// The step indicators take the same label instances this class exposes, so the
					// indicator and the separate label properties show the same text.
					lowFrequency.ValueTitle = this.lowFrequencyValueLabel;
					lowFrequency.Title = this.lowFrequencyLabel;

					highFrequency.ValueTitle = this.highFrequencyValueLabel;
					highFrequency.Title = this.highFrequencyLabel;
				}

			}

			// Assigned once after all checks, so the view gets a single notification carrying the
			// combined flags.
			this.Visibility = visible;
		}
	}
}
