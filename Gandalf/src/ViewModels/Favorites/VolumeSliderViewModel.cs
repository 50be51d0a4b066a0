/*
 * Prepares the left and right volume sliders on a favourite's summary, for either microphone or
 * device volume. The constructor creates and themes both sliders. Callers then run
 * PrepareMicrophoneSliders or PrepareDeviceSliders with a favourite. Both read default volumes
 * from the left and right instruments held by the ProgramManager singleton. They pass the defaults
 * and the favourite's stored volumes to PrepareSliders. That method converts each volume to a 0..1
 * slider value and a number label, then shows or hides each side by the hearing system
 * configuration. The device path also hides the whole section when the favourite's program has no
 * device and picks a header for the accessory type.
 */
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using Gandalf.Utils;
using Gandalf.ViewModels.Favorites;
using Gandalf.Home;
using System.Linq.Expressions;
using Model;
namespace Gandalf.ViewModels.Favorites
{
    public class VolumeSliderViewModel:MvxViewModel
    {


        /// <summary>
        /// Used both as the slider position and as the label number when a volume is muted.
        /// </summary>
        private const int MutedValue = 0;
        private bool hidden=false;
        private AdvancedFeatureSliderViewModel leftVolumeSlider;
        private AdvancedFeatureSliderViewModel rightVolumeSlider;

        public byte MinAttenuation
        {
            get { return 1; }
        }

        /// <summary>
        /// Divisor for converting a raw volume to the slider range: 255 gives 1.0, 51 gives 0.2.
        /// </summary>
        public byte MaxAttenuation
        {
            get { return 255; }
        }
        public AdvancedFeatureSliderViewModel LeftVolumeSlider
        {
            get
            {return leftVolumeSlider;}
            set
            {
                // Raises the notification only when a different slider instance is assigned.
                if (leftVolumeSlider != value)
                {
                    leftVolumeSlider = value;
                    RaisePropertyChanged<AdvancedFeatureSliderViewModel>(() => LeftVolumeSlider);
                }
            }
        }

        public AdvancedFeatureSliderViewModel RightVolumeSlider
        {
            get 
            {return rightVolumeSlider; }
            // Private setter, so only this class replaces the right slider, while the left one can
            // be set from outside.
            private set
            {
                if (value != rightVolumeSlider)
                {
                    rightVolumeSlider = value;
                    RaisePropertyChanged<AdvancedFeatureSliderViewModel>(() => RightVolumeSlider);
                }
            }
        }

        /// <summary>
        /// Starts with the microphone header; PrepareDeviceSliders overwrites it with an
        /// accessory-specific text.
        /// </summary>
        public LabelViewModel VolumeSectionHeaderText { get; set; } = new LabelViewModel
        {
            Text = Resources.Strings.HomeSliderLabelMicrophoneVolume,
            FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter
        };

        public VolumeSliderViewModel()
        {
            // This dark-theme title is replaced by a light-theme label each time PrepareSliders
            // runs.
            LeftVolumeSlider = new AdvancedFeatureSliderViewModel()
            {
                TitleLabel = new LabelViewModel { Text = Resources.Strings.FavoriteDetailsSummaryVolumeLabelLeft, FontStyle = SharedThemeManager.DarkTheme.FontStyles.BodyLeft }
            };

            RightVolumeSlider = new AdvancedFeatureSliderViewModel()
            {
                TitleLabel = new LabelViewModel {Text = Resources.Strings.FavoriteDetailsSummaryVolumeLabelRight, FontStyle = SharedThemeManager.DarkTheme.FontStyles.BodyLeft }
            };

            ApplyColorsOnSlider(LeftVolumeSlider);
            ApplyColorsOnSlider(RightVolumeSlider);
        }


        /// <summary>
        /// Themes only the inner AdvFeatureSlider; the wrapper's labels keep their own fonts.
        /// </summary>
        public void ApplyColorsOnSlider(AdvancedFeatureSliderViewModel sliderModel)
        {
            sliderModel.AdvFeatureSlider.ThumbColor = SharedThemeManager.LightTheme.Element;
            sliderModel.AdvFeatureSlider.DisabledColor = SharedThemeManager.LightTheme.Element;
            sliderModel.AdvFeatureSlider.BackgroundColor = SharedThemeManager.LightTheme.Divider;
            sliderModel.AdvFeatureSlider.HighlightedColor = SharedThemeManager.LightTheme.Element;
            sliderModel.AdvFeatureSlider.StrokeColor = SharedThemeManager.LightTheme.Element;
            sliderModel.AdvFeatureSlider.ShadowColor = PelnoDor.Empty;
        }

        public bool Hidden
        {
            get { return hidden; }
            // SetProperty notifies bindings only when the value actually changes.
            set { this.SetProperty(ref hidden, value); }
        }

        private IProgram GetProgramForFavorite(Favorite fav)
        {
            var programManager = MvvmCross.Platform.Mvx.GetSingleton<ProgramManager>();
            // Converts the favourite's program index to Model.ProgramIndex through its int value
            // before looking up the program on the instrument.
            return programManager.GetProgramFromHI((Model.ProgramIndex)(int)fav.ProgramIndex);
        }
        public void PrepareMicrophoneSliders(Favorite favorite)
        {
            var appData = MvvmCross.Platform.Mvx.GetSingleton<ProgramManager>();
            IProgram programForFavorite = GetProgramForFavorite(favorite);

            Volume defaultMicrophoneVolumeLeft = appData.hiLeft.DefaultMicrophoneVolume;
            Volume defaultMicrophoneVolumeRight = appData.hiRight.DefaultMicrophoneVolume;

            Volume micVolLeft = favorite.MicrophoneVolumeLeft;
            Volume micVolRight = favorite.MicrophoneVolumeRight;

            // Resets the header to the microphone text, in case the same instance showed a device
            // header before.
            VolumeSectionHeaderText.Text = Resources.Strings.HomeSliderLabelMicrophoneVolume;
            PrepareSliders(defaultMicrophoneVolumeLeft, defaultMicrophoneVolumeRight, micVolLeft, micVolRight);
        }

        public void PrepareDeviceSliders(Favorite favorite)
        {
            var appData = MvvmCross.Platform.Mvx.GetSingleton<ProgramManager>();
            IProgram programForFavorite = GetProgramForFavorite(favorite);

            // Without a device the section is hidden and the sliders keep whatever values they
            // held before.
            if (programForFavorite.HasDevice)
            {
                Hidden = false;
                Volume defaultDeviceVolumeLeft = appData.hiLeft.DefaultDeviceVolume;
                Volume defaultDeviceVolumeRight = appData.hiRight.DefaultDeviceVolume;

                Volume deviceVolLeft = favorite.DeviceVolumeLeft;
                Volume deviceVolRight = favorite.DeviceVolumeRight;

                PrepareSliders(defaultDeviceVolumeLeft, defaultDeviceVolumeRight, deviceVolLeft, deviceVolRight);

                // Every path through the switch overwrites this starting value.
                string headerText = "";
                switch (programForFavorite.AccessoryType)
                {
                    case ProgramAccessoryType.SASType1:
                        headerText = Resources.Strings.HomeSliderStreamer1Gen;
                        break;
                    case ProgramAccessoryType.SASType2:
                        headerText = Resources.Strings.HomeSliderStreamer2Gen;
                        break;
                    case ProgramAccessoryType.SpouseMicType2:
                        headerText = Resources.Strings.HomeSliderMic2Gen;
                        break;
                    // The pro and micro second-generation microphones share the same header text.
                    case ProgramAccessoryType.SpouseMicProType2:
                        headerText = Resources.Strings.HomeSliderMic3Gen;
                        break;
                    case ProgramAccessoryType.SpouseMicType1:
                        headerText = Resources.Strings.HomeSliderMic1Gen;
                        break;
                    case ProgramAccessoryType.SpouseMicMicroType2:
                        headerText = Resources.Strings.HomeSliderMic3Gen;
                        break;
                    // No accessory, and any type not listed above, falls back to the T-coil volume
                    // header.
                    case ProgramAccessoryType.NoAccessory:
                    default:
                        headerText = Resources.Strings.HomeSliderLabelTCoilVolume;
                        break;
                }
                VolumeSectionHeaderText.Text = headerText;
            }
            else
            {
                Hidden = true;
            }
        }

        /// <summary>
        /// Despite the microphone parameter names, the device path passes device volumes here too.
        /// </summary>
        private void PrepareSliders(Volume DefaultMicrophoneLeft, Volume DefaultMicrophoneRight, Volume MicrophoneLeft, Volume MicrophoneRight)
        {
            var appData = MvvmCross.Platform.Mvx.GetSingleton<ProgramManager>();

            float defaultMicrophoneValueLeft = GenerateVolumeValue(DefaultMicrophoneLeft);
            float defaultMicrophoneValueRight = GenerateVolumeValue(DefaultMicrophoneRight);

            // The default is given both as a single value and as a one-element array, presumably
            // for the two ways the slider reads defaults.
            float[] defaultMicrophoneValuesLeft = { defaultMicrophoneValueLeft };
            LeftVolumeSlider.AdvFeatureSlider.DefaultValue = defaultMicrophoneValueLeft;
            LeftVolumeSlider.AdvFeatureSlider.DefaultValues = defaultMicrophoneValuesLeft;
            LeftVolumeSlider.AdvFeatureSlider.Value = GenerateVolumeValue(MicrophoneLeft);
            // The value label shows just the mapped number; the title label below carries the side
            // name.
            LeftVolumeSlider.FeatureValue = new LabelViewModel { Text = GenerateVolumeLabel(Resources.Strings.FavoriteDetailsSummaryVolumeLabelLeft, MicrophoneLeft), FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter };
            LeftVolumeSlider.TitleLabel = new LabelViewModel { Text = Resources.Strings.FavoriteDetailsSummaryVolumeLabelLeft, FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter };

            float[] defaultMicrophoneValuesRight = { defaultMicrophoneValueRight };
            RightVolumeSlider.AdvFeatureSlider.DefaultValue = defaultMicrophoneValueRight;
            RightVolumeSlider.AdvFeatureSlider.DefaultValues = defaultMicrophoneValuesRight;
            RightVolumeSlider.AdvFeatureSlider.Value = GenerateVolumeValue(MicrophoneRight);
            RightVolumeSlider.FeatureValue = new LabelViewModel { Text = GenerateVolumeLabel(Resources.Strings.FavoriteDetailsSummaryVolumeLabelRight, MicrophoneRight), FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter };
            RightVolumeSlider.TitleLabel = new LabelViewModel { Text = Resources.Strings.FavoriteDetailsSummaryVolumeLabelRight, FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter };

            // Binaural shows both sides, a monaural configuration shows only its side, and None
            // hides both. Any other value leaves the Hidden flags as they were.
            switch (appData.hearingSystem.GetHearingSystemConfiguration())
            {
                case HearingSystemConfiguration.Binaural:
                    RightVolumeSlider.Hidden = false;
                    LeftVolumeSlider.Hidden = false;
                    break;
                case HearingSystemConfiguration.MonauralLeft:
                    RightVolumeSlider.Hidden = true;
                    LeftVolumeSlider.Hidden = false;
                    break;
                case HearingSystemConfiguration.MonauralRight:
                    RightVolumeSlider.Hidden = false;
                    LeftVolumeSlider.Hidden = true;
                    break;
                case HearingSystemConfiguration.None:
                    RightVolumeSlider.Hidden = true;
                    LeftVolumeSlider.Hidden = true;
                    break;
            }
        }
        private float GenerateVolumeValue(Volume microphoneVolume)
        {
            // A muted volume gives position 0 whatever its CurrentVolume holds.
            if (microphoneVolume.Muted)
            {
                return (float)MutedValue;
            }

            // Float division keeps the fraction: CurrentVolume 128 gives about 0.502 instead of 0.
            return (float)microphoneVolume.CurrentVolume / (float)MaxAttenuation;
        }

        private string GenerateVolumeLabel(string sideString, Volume microphoneVolume)
        {
            int labelValue;
            if (microphoneVolume.Muted)
            {
                // Muted shows 0 directly, without going through VolumeMapper.
                labelValue = MutedValue;
            }
            else
            {
                // Derives the label from the same 0..1 slider value, so the label and the slider
                // position come from one conversion.
                labelValue = VolumeMapper.FromSliderToUi(GenerateVolumeValue(microphoneVolume));
            }
            // Formats the number alone, with no unit or side text.
            return $"{labelValue}";
        }

    }
}
