/*
 * Builds the amplitude buttons of a TSG fine-tuning screen and handles their selection. Level
 * names map to amplitudes through a static table. Create turns a name into a TSGAmplitudeDAO, and
 * the buttons are rebuilt whenever OnOffMode changes. A click goes to SelectedButton. Inside the
 * owner's delayed hearing update, it clears the owner's natural-sound selection, marks the
 * matching button, sets the owner's noise amplitude, writes the level to each hearing instrument's
 * selected program, and updates the owner's labels; the click then records the choice with
 * TSGTracker. TsgSliderPairViewModel styles a device slider pair and decides when its volumes are
 * split.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Gandalf.ViewModels.FineTuning.DAO;
using Gandalf.Home;
using Common.Tracking;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Newtonsoft.Json;
using Resources;
using Model;

namespace Gandalf.ViewModels.FineTuning
{
    public class TSGAmplitudeViewModel : MvxViewModel
    {
        public const float TsgAmplitudeOff = 0f;
        public const float TsgAmplitudeMild = 0.266f;
        public const float TsgAmplitudeModerate = 0.522f;
        public const float TsgAmplitudeStrong = 0.8f;

        private TSGViewModel owner;

        private bool onOffMode;
        private ObservableCollection<TSGAmplitudeButtonViewModel> buttons;
		private bool enabled = true;

		/// <summary>
		/// Keys are the level names that are written to the instruments; Create throws
		/// KeyNotFoundException for any other name.
		/// </summary>
		public readonly static Dictionary<string, float> ValueToAmplitude
			= new Dictionary<string, float>() { { "Off", TsgAmplitudeOff },
												{ "Mild", TsgAmplitudeMild },
												{ "Moderate", TsgAmplitudeModerate },
												{ "Strong", TsgAmplitudeStrong } };

		public readonly static Dictionary<string, string> ValueToLabelKey
			= new Dictionary<string, string>() { { "Off", "FavoritesDetailsTsgModulationValueOff" },
												{ "Mild", "FavoritesDetailsTsgModulationValueMild" },
												{ "Moderate", "FavoritesDetailsTsgModulationValueModerate" },
												{ "Strong", "FavoritesDetailsTsgModulationValueStrong" } };

		/// <summary>
		/// The buttons are built at once with OnOffMode still false, so there are four of them
		/// until the mode is switched.
		/// </summary>
		public TSGAmplitudeViewModel(TSGViewModel owner)
        {
            this.owner = owner;
            this.CreateAmplitureButtons();
        }

        public static TSGAmplitudeDAO Create(string featureValueName)
		{
            return new TSGAmplitudeDAO {
                Value = featureValueName,
                Amplitude = ValueToAmplitude[featureValueName]
            };
        }

        /// <summary>
        /// Assigns a new collection instead of clearing the old one, so bound views get a Buttons
        /// change notice; the previous buttons and their selection are dropped.
        /// </summary>
        private void CreateAmplitureButtons()
        {
            this.Buttons = new ObservableCollection<TSGAmplitudeButtonViewModel>();

            if (OnOffMode)
            {
                var tsgAmplitudes = new[] {
                    TSGAmplitudeViewModel.Create("Off")
                };

                foreach (var amplitude in tsgAmplitudes)
                {
                    this.Buttons.Add(this.CreateAmplitudeButton(amplitude.Amplitude, amplitude.Value));
                }

                // Only the single Off button in on/off mode gets the white-noise icon.
                this.Buttons[0].AmplitudeIconName = "icon_white_noise";
            }
            else
            {
                var tsgAmplitudes = new[] {
                    TSGAmplitudeViewModel.Create("Off"),
                    TSGAmplitudeViewModel.Create("Mild"),
                    TSGAmplitudeViewModel.Create("Moderate"),
                    TSGAmplitudeViewModel.Create("Strong")
                };

                foreach (var amplitude in tsgAmplitudes)
                {
                    this.Buttons.Add(this.CreateAmplitudeButton(amplitude.Amplitude, amplitude.Value));
                }
            }
        }

		public ObservableCollection<TSGAmplitudeButtonViewModel> Buttons
		{
			get { return buttons; }
			set {
				if( SetProperty(ref buttons, value) )
				{
				}
			}
		}

        public bool OnOffMode
        {
            get { return onOffMode; }
            set
            {
                // Rebuilds only on a real change, because SetProperty returns false when the value
                // is the same.
                if (SetProperty(ref onOffMode, value))
                {
                    this.CreateAmplitureButtons();
                }
            }
        }

        /// <summary>
        /// Ignored while disabled. Passing writeToHI false updates the selection and the noise
        /// without writing to the instruments.
        /// </summary>
        internal void SelectedButton(string value, bool writeToHI = true)
        {
            if (!this.Enabled)
                return;

            owner.Owner.DelayHearingUpdates(() => {

                // Natural sounds and amplitude levels are exclusive: picking an amplitude
                // deselects every natural-sound button.
                foreach (var button in this.owner.NaturalSounds.Buttons) button.Selected = false;
                foreach (var button in this.Buttons)
                {
                    if (button.Value == value)
                    {
                        // Clicking a button that is already selected changes nothing: no amplitude
                        // update and no instrument write.
                        if (!button.Selected)
                        {
                            button.Selected = true;
                            this.owner.Noise.Amplitude = button.Amplitude;

                            if (writeToHI)
                            {
                                var hearingModel = Mvx.GetSingleton<IHearingModel>();
                                var hearingSystem = hearingModel.CurrentHearingSystem;
                                foreach (var hi in hearingSystem.HearingInstruments)
                                {
                                    // Natural sound is set Off on each instrument before the
                                    // attenuation level is written.
                                    hi.GetSelectedProgram().SetCurrentFeatureValueForFeatureWithName("Tsg.NaturalSound.Unified", "Off", false);
                                    hi.GetSelectedProgram().SetCurrentFeatureValueForFeatureWithName("Tsg.AmplitudeModulationAttenuation", value, true);
                                }
                            }
                        }
                    }
                    else
                        button.Selected = false;
                }

                //write to label
                if (Buttons.Any(a => a.Selected))
                {
                    // The labels change only when a button ends up selected. In on/off mode the
                    // value label is cleared; otherwise the selected level picks a variation
                    // string.
                    owner.AmplitudeLabel.NormalColor = PelnoDor.WhiteColor;
                    owner.SoundsLabel.NormalColor = SharedThemeManager.DarkTheme.FontStyles.BodyLeft.TextColor;
                    owner.SelectedFeatureLabel.Text = Strings.TsgFrequencyModulationPitchLabel;
                    if (OnOffMode)
                    {
                        owner.SelectedFeatureValueLabel.Text = string.Empty;
                    }
                    else
                    {
                        // A value outside the four cases leaves the value label unchanged.
                        switch (Buttons.First(a => a.Selected).Value)
                        {
                            case "Off":
                                owner.SelectedFeatureValueLabel.Text = Strings.TsgWhiteNoiseVariationsNone;
                                break;
                            case "Mild":
                                owner.SelectedFeatureValueLabel.Text = Strings.TsgWhiteNoiseVariationsSlight;
                                break;
                            case "Moderate":
                                owner.SelectedFeatureValueLabel.Text = Strings.TsgWhiteNoiseVariationsMedium;
                                break;
                            case "Strong":
                                owner.SelectedFeatureValueLabel.Text = Strings.TsgWhiteNoiseVariationsStrong;
                                break;
                        }
                    }
                }
            });
        }

		public bool Enabled
		{
			get { return enabled; }
			set {
				if( SetProperty(ref enabled, value) )
				{
					// Pushes the flag to the current buttons; buttons created later take it from
					// the enabled field.
					foreach( var button in buttons ) button.Enabled = value;
				}
			}
		}

        /// <summary>
        /// Each button's command selects its level with instrument writes, then reports the current
        /// program index, environment and level to TSGTracker, even when SelectedButton returned
        /// early.
        /// </summary>
        private TSGAmplitudeButtonViewModel CreateAmplitudeButton(float amplitude, string unifiedValue)
		{
            var programManager = Mvx.GetSingleton<ProgramManager>();

            return new TSGAmplitudeButtonViewModel
            {
                DisabledColor = SharedThemeManager.DarkTheme.DividerSubtle,
                NormalColor = SharedThemeManager.DarkTheme.Brand,
                Enabled = this.enabled,
                Selected = false,
                Value = unifiedValue,
                Amplitude = amplitude,
                Click = new MvxCommand(() =>
                {
                    SelectedButton(unifiedValue);
                    TSGTracker.SetSoundVariation((uint) programManager.GetCurrentSelectedProgramIndex().Value, programManager.GetCurrentSelectedEnvironmentID(), unifiedValue);

                })
                
            };
        }
	}

    public class TsgSliderPairViewModel : Gandalf.Home.DeviceSliderPairViewModel
    {
        /// <summary>
        /// Both sliders are styled and disabled as soon as the base pair exists.
        /// </summary>
        public TsgSliderPairViewModel(Gandalf.Managers.VolumeManager.IVolumeManager volumeManager) : base(volumeManager)
        {
            ApplyStyle(this.TopSlider);
            ApplyStyle(this.BottomSlider);
        }

        void ApplyStyle(Gandalf.Home.MuteSliderViewModel slider)
        {
            slider.Enabled = false;
            slider.MutedIconHidden = false;
            slider.MutedIcon = "icon_mute_outlined_s";
            slider.MutedTint = SharedThemeManager.DarkTheme.Element;
            slider.UnmutedIcon = "icon_mute_filled_s";
            slider.UnmuteTint = SharedThemeManager.DarkTheme.Brand;
            this.ApplyStyle(slider.Slider);
        }

        void ApplyStyle(Gandalf.Home.SliderViewModel slider)
        {
            slider.BackgroundColor = SharedThemeManager.DarkTheme.SliderTrack;
            slider.DisabledColor = SharedThemeManager.DarkTheme.SliderTrack;
            slider.HighlightedColor = SharedThemeManager.DarkTheme.Brand;
            slider.ThumbColor = SharedThemeManager.DarkTheme.Brand;
            // Starts at 0.2, with 0.7 as the single default mark.
            slider.Value = 0.2f;
            slider.DefaultValues = new float[] { 0.7f };
        }

        /// <summary>
        /// The volumes split only when both instruments are in use, their selected programs share
        /// an index and their TSGEnabled flags differ; for example, the same program with TSG on
        /// only on the left splits.
        /// </summary>
        bool ShouldSplit()
        {
            if (this.ProgramManager.IsInTwoDifferentProgramsOrMixIns(true, false))
                return false;

            var left = this.HearingSystem.HILeft;
            var right = this.HearingSystem.HIRight;

            if (left.IsInUse && right.IsInUse)
            {
                var leftProgram = left.GetSelectedProgram();
                var rightProgram = right.GetSelectedProgram();

                if (leftProgram.Index != rightProgram.Index || leftProgram.TSGEnabled == rightProgram.TSGEnabled)
                    return false;
                else
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Re-runs the volume layout with the current split decision.
        /// </summary>
        public void Refresh() => AdjustVolumes(ShouldSplit());
    }

}
