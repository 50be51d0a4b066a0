/*
 * Backs the TSG controls: labels, child view models for natural sounds, noise and amplitude
 * modulation, and a volume slider pair, with itself passed to each child as owner. ReflectUI reads
 * the selected program and in one pass sets the enabled state of this model and its children, the
 * selected buttons, label texts and colors, the noise filter values and defaults, and finally the
 * VisibleControls flags. Natural sounds are resolved before amplitude because the amplitude
 * selection is written only when no natural sound is selected. The label section then reads both
 * selections.
 */
using System.Linq;
using MvvmCross.Core.ViewModels;
using Model;
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels.FineTuning
{
	public class TSGViewModel : MvxViewModel
	{
		private LabelViewModel amplitudeLabel = null;
		private LabelViewModel noiseLabel = null;
		private LabelViewModel soundsLabel = null;
		private LabelViewModel volumeLabel = null;
		private LabelViewModel selectedFeatureLabel = null;
		private LabelViewModel selectedFeatureValueLabel = null;
		private LabelViewModel notAvailable = null;
		private bool notAvailableVisible = false;

		private TSGAmplitudeViewModel amplitude = null;
		private TSGControlVisible visibleControls;
		private TSGNaturalSoundsViewModel naturalSounds = null;
		private TSGNoiseViewModel noiseModel = null;
		private TsgSliderPairViewModel tsgVolumeSliderPair = null;
		private FineTuningViewModel owner = null;

		private bool enabled = true;

		/// <summary>
		/// NoiseLabel starts empty and SelectedFeatureLabel uses BodyLeft scaled to 80 percent; the
		/// volume slider pair comes from the Mvx IoC container and is refreshed once here.
		/// </summary>
		public TSGViewModel(FineTuningViewModel owner)
		{
			this.owner = owner;

			AmplitudeLabel = new LabelViewModel { FontStyle = SharedThemeManager.DarkTheme.FontStyles.BodyLeft, Text = Resources.Strings.FavoritesDetailsTsgWhiteNoise };
			NoiseLabel = new LabelViewModel { FontStyle = SharedThemeManager.DarkTheme.FontStyles.BodyLeft, Text = "" };
			SoundsLabel = new LabelViewModel { FontStyle = SharedThemeManager.DarkTheme.FontStyles.BodyLeft, Text = Resources.Strings.TsgNatucyveZosNatucyveZoTabTitle };
			VolumeLabel = new LabelViewModel { FontStyle = SharedThemeManager.DarkTheme.FontStyles.BodyLeft, Text = Resources.Strings.SliderLabelTsgVolume };
			VolumeLabel.NormalColor = PelnoDor.WhiteColor;
			SelectedFeatureLabel = new LabelViewModel { FontStyle = new FontStyle { Name = SharedThemeManager.DarkTheme.FontStyles.BodyLeft.Name, Weight = SharedThemeManager.DarkTheme.FontStyles.BodyLeft.Weight, Size = SharedThemeManager.DarkTheme.FontStyles.BodyLeft.Size * 0.8f, TextColor = SharedThemeManager.DarkTheme.FontStyles.BodyLeft.TextColor }, Text = Resources.Strings.TsgFrequencyModulationPitchLabel };
			SelectedFeatureValueLabel = new LabelViewModel() { FontStyle = new FontStyle { Name = Resources.CommonConfig.FontName, Weight = "", Size = 20f, TextColor = PelnoDor.WhiteColor }, Text = Resources.Strings.TsgWhiteNoiseVariationsNone };
			
			this.notAvailable = new LabelViewModel { Text = Resources.Strings.TsgTitleNoSupport, FontStyle = SharedThemeManager.DarkTheme.FontStyles.CaptionCentered, NormalColor = SharedThemeManager.DarkTheme.Background3 };

			NaturalSounds = new TSGNaturalSoundsViewModel(this);
			Noise = new TSGNoiseViewModel(this);
			Amplitude = new TSGAmplitudeViewModel(this);
			TsgVolumeSliderPair = MvvmCross.Platform.Mvx.IocConstruct<TsgSliderPairViewModel>();

			TsgVolumeSliderPair.Refresh();
		}

		public FineTuningViewModel Owner { get { return this.owner; } }

		public bool Enabled
		{
			get { return enabled; }
			internal set { SetProperty(ref enabled, value); }
		}

		public LabelViewModel NotAvailable
		{
			get { return notAvailable; }
			internal set { SetProperty(ref notAvailable, value); }
		}

		public bool NotAvailableVisible
		{
			get { return notAvailableVisible; }
			internal set { SetProperty(ref notAvailableVisible, value); }
		}

		public LabelViewModel SelectedFeatureLabel
		{
			get { return selectedFeatureLabel; }
			internal set { SetProperty(ref selectedFeatureLabel, value); }
		}

		public LabelViewModel SelectedFeatureValueLabel
		{
			get { return selectedFeatureValueLabel; }
			internal set { SetProperty(ref selectedFeatureValueLabel, value); }
		}

		public LabelViewModel AmplitudeLabel
		{
			get { return amplitudeLabel; }
			internal set { SetProperty(ref amplitudeLabel, value); }
		}

		public LabelViewModel NoiseLabel
		{
			get { return noiseLabel; }
			internal set { SetProperty(ref noiseLabel, value); }
		}

		public LabelViewModel SoundsLabel
		{
			get { return soundsLabel; }
			internal set { SetProperty(ref soundsLabel, value); }
		}

		public TSGNaturalSoundsViewModel NaturalSounds
		{
			get { return this.naturalSounds; }
			internal set { SetProperty(ref naturalSounds, value); }
		}

		public TSGNoiseViewModel Noise
		{
			get { return this.noiseModel; }
			internal set { SetProperty(ref noiseModel, value); }
		}

		public TSGAmplitudeViewModel Amplitude
		{
			get { return this.amplitude; }
			internal set { SetProperty(ref amplitude, value); }
		}

		public LabelViewModel VolumeLabel
		{
			get { return volumeLabel; }
			internal set { SetProperty(ref volumeLabel, value); }
		}

        /// <summary>
        /// Unlike the other properties it has a public setter, and it compares references itself
        /// before raising the change.
        /// </summary>
        public TsgSliderPairViewModel TsgVolumeSliderPair
        {
            get { return tsgVolumeSliderPair; }
            set
            {
				if (tsgVolumeSliderPair != value)
				{
					tsgVolumeSliderPair = value;
					RaisePropertyChanged("TsgVolumeSliderPair");
				}
            }
        }

		public void ReflectUI(IHearingSystem system)
		{
			IHearingInstrument hearingInstrument = system.GetHearingInstrumentWithBestAvailableState();
			IProgram program = hearingInstrument.GetSelectedProgram();

			foreach (var item in system.GetConnectedHearingInstruments())
			{
				if(((IAdvancedFeatures)item.GetSelectedProgram()).TSGEnabled)
				{
					program = hearingInstrument.GetSelectedProgram();
					break;
				}
			}

			// Features are off when the instruments run two different programs; otherwise either
			// of the two required-feature checks on the program is enough.
			bool featuresEnabled = !owner.ProgramManager.IsHiInTwoDifferentPrograms() && ( ((IAdvancedFeatures)program).RequiredNoiseWithSoundVariationTinnitusManagerFeaturesEnabled() || ((IAdvancedFeatures)program).RequiredNatucyveZosTinnitusManagerFeaturesEnabled());
			bool connectedAndInCharger = featuresEnabled;

			// Without connectivity issues Enabled equals featuresEnabled; with them, the program
			// must also have TSG enabled and the best-state instrument must be Connected.
			if(featuresEnabled && system.AnyConnectivityIssues())
			{
				connectedAndInCharger = ((IAdvancedFeatures)program).TSGEnabled && hearingInstrument.State == HearingInstrumentState.Connected;
			}

			// The chained assignment gives this model and all three children the same enabled
			// value.
			Enabled = this.Noise.Enabled = this.NaturalSounds.Enabled = this.Amplitude.Enabled = connectedAndInCharger;
			// The not-available notice shows only when the controls are disabled and
			// GetConnectedHearingInstrument returns an instrument.
			this.NotAvailableVisible = !Enabled && this.owner.HearingSystem.GetConnectedHearingInstrument() != null;

			FeatureDescriptor sounds = ((IAdvancedFeatures)program).GetFeatureDescriptorForFeatureWithName("Tsg.NaturalSound");
			FeatureDescriptor amplitude = ((IAdvancedFeatures)program).GetFeatureDescriptorForFeatureWithName("Tsg.AmplitudeModulationAttenuation");

			// Noise and both frequency controls are always in the flags; the other groups are
			// added below.
			TSGControlVisible visibilityChanges = TSGControlVisible.Noise | TSGControlVisible.LowFrequence | TSGControlVisible.HighFrequence;

			// On a D1 instrument, sounds and amplitude count as available regardless of
			// descriptors. Otherwise sounds need a descriptor whose default is not "Off", and
			// amplitude is available exactly when sounds are not, so only one of the two modes is
			// offered.
			bool isD1 = system.GetHearingInstrumentWithBestAvailableState().Info.IsD1;
			bool hasSounds = sounds != null || isD1;
			bool hasAmplitude = amplitude != null || isD1;

			if(!isD1)
			{
				hasSounds = sounds != null && ((IAdvancedFeatures)program).GetDefaultFeatureValueNameForFeatureWithName(sounds.Name) != "Off";
				hasAmplitude = !hasSounds;
			}

			// When sounds are unavailable or features are off, the "Off" button is selected
			// instead.
			if (hasSounds && featuresEnabled)
			{
				visibilityChanges |= TSGControlVisible.NatureSounds;
				this.NaturalSounds.SelectedButton(((IAdvancedFeatures)program).GetCurrentFeatureValueNameForFeatureWithName("Tsg.NaturalSound.Unified"), false);
			}
			else
			{
				this.NaturalSounds.SelectedButton("Off", false);
			}

			// While enabled, the amplitude group is always visible. With amplitude available it
			// offers graded values and shows the program's current attenuation. Otherwise it
			// becomes an on/off control set to "Off". In both cases its selection is written only
			// when no natural sound is selected. When disabled, both selected-feature labels are
			// cleared instead.
			if(Enabled)
			{
				if(hasAmplitude && featuresEnabled)
				{
					visibilityChanges |= TSGControlVisible.AmplitudeModulation;
					
					Amplitude.OnOffMode = false;
					AmplitudeLabel.Text = Resources.Strings.FavoritesDetailsTsgWhiteNoise;

					if (!NaturalSounds.Buttons.Any(e => e.Selected))
						this.Amplitude.SelectedButton(((IAdvancedFeatures)program).GetCurrentFeatureValueNameForFeatureWithName("Tsg.AmplitudeModulationAttenuation"), false);
				}
				else
				{
					visibilityChanges |= TSGControlVisible.AmplitudeModulation;
					Amplitude.OnOffMode = true;
					AmplitudeLabel.Text = Resources.Strings.TsgNatucyveZosWhiteNoiseTabTitle;

					if (!NaturalSounds.Buttons.Any(e => e.Selected))
						this.Amplitude.SelectedButton("Off", false);
				}
			}
			else
			{
				SelectedFeatureLabel.Text = string.Empty;
				SelectedFeatureValueLabel.Text = string.Empty;
			}
			
			// Volume control also needs the global checker data not to disable it; Enabled already
			// implies featuresEnabled.
			if (isD1 && !Model.HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.TSGVolumeDisabled && this.Enabled)
				visibilityChanges |= TSGControlVisible.VolumeControl;

			// A selected natural sound turns its label white and sets the feature labels; a button
			// value outside the listed cases leaves the value label unchanged, and with several
			// selected, First picks the earliest.
			if(Enabled && NaturalSounds.Buttons.Any(a => a.Selected))
			{
				SoundsLabel.NormalColor = PelnoDor.WhiteColor;

				this.SelectedFeatureLabel.Text = Resources.Strings.TsgNatucyveZosNatucyveZoTabTitle;

				switch (this.NaturalSounds.Buttons.First(a => a.Selected).Value)
				{
					case "Brook":
						this.SelectedFeatureValueLabel.Text = Resources.Strings.TsgNatucyveZosWaterCreek;
						break;

					case "Ocean surf":
						this.SelectedFeatureValueLabel.Text = Resources.Strings.TsgNatucyveZosBeachSurf;
						break;

					case "Ocean waves":
						this.SelectedFeatureValueLabel.Text = Resources.Strings.TsgNatucyveZosOcean;
						break;

					case "Idyllic beach":
						this.SelectedFeatureValueLabel.Text = Resources.Strings.TsgNatucyveZosCalmingWaves;
						break;

					case "Beach waves on rock":
						this.SelectedFeatureValueLabel.Text = Resources.Strings.TsgNatucyveZosBreakingWaves;
						break;

					case "Ocean waves on shore":
						this.SelectedFeatureValueLabel.Text = Resources.Strings.TsgNatucyveZosShoreline;
						break;
					default:
						break;
				}
			}
			else
			{
				SoundsLabel.NormalColor = SharedThemeManager.DarkTheme.FontStyles.BodyLeft.TextColor;
			}

			// Runs after the natural-sounds block, so when both groups have a selection the
			// amplitude texts win; in on/off mode the value label is left empty.
			if (Enabled && Amplitude.Buttons.Any(a => a.Selected))
			{
				AmplitudeLabel.NormalColor = PelnoDor.WhiteColor;

				if (Amplitude.OnOffMode)
				{
					SelectedFeatureLabel.Text = Resources.Strings.TsgNatucyveZosWhiteNoiseTabTitle;
					SelectedFeatureValueLabel.Text = "";
				}
				else
				{
					SelectedFeatureLabel.Text = Resources.Strings.TsgNatucyveZosWhiteNoiseTabTitle;

					// Off, Mild, Moderate and Strong map to the variation strings; any other value
					// leaves the label as it was.
					switch (this.Amplitude.Buttons.First(a => a.Selected).Value)
					{
						case "Off":
							this.SelectedFeatureValueLabel.Text = Resources.Strings.TsgWhiteNoiseVariationsNone;
							break;

						case "Mild":
							this.SelectedFeatureValueLabel.Text = Resources.Strings.TsgWhiteNoiseVariationsSlight;
							break;

						case "Moderate":
							this.SelectedFeatureValueLabel.Text = Resources.Strings.TsgWhiteNoiseVariationsMedium;
							break;

						case "Strong":
							this.SelectedFeatureValueLabel.Text = Resources.Strings.TsgWhiteNoiseVariationsStrong;
							break;

						default:
							break;
					}
				}
			}
			else
			{
				AmplitudeLabel.NormalColor = SharedThemeManager.DarkTheme.FontStyles.BodyLeft.TextColor;
			}

			// The highpass cutoff drives the left noise value and the lowpass cutoff the right.
			Noise.SetLeftValue(((IAdvancedFeatures)program).GetCurrentFeatureValueNameForFeatureWithName("Tsg.HighpassCutoffFrequency"));
			Noise.SetRightValue(((IAdvancedFeatures)program).GetCurrentFeatureValueNameForFeatureWithName("Tsg.LowpassCutoffFrequency"));

			string highPassDefault = ((IAdvancedFeatures) program).GetDefaultFeatureValueNameForFeatureWithName("Tsg.HighpassCutoffFrequency");
			string lowPassDefault = ((IAdvancedFeatures)program).GetDefaultFeatureValueNameForFeatureWithName("Tsg.LowpassCutoffFrequency");

			// Whenever a favorite exists, its two cutoff values replace the program defaults, even
			// when they are null.
			var tsg = this.Owner.ProgramManager.Favorite;
			if(tsg != null)
			{
				highPassDefault = tsg.HighpassCutoffFrequency;
				lowPassDefault = tsg.LowpassCutoffFrequency;
			}

			Noise.SetDefaultLeftValue(highPassDefault);
			Noise.SetDefaultRightValue(lowPassDefault);

			// The flags are assigned once at the end, so bound views see at most one change,
			// raised only if the combination differs.
			VisibleControls = visibilityChanges;

			Noise.Selected = Enabled;
		}

		public TSGControlVisible VisibleControls
		{
			get { return this.visibleControls; }
			internal set { SetProperty(ref this.visibleControls, value); }
		}
	}
}
