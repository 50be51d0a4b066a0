/*
 * Builds the summary shown for a saved favorite. The constructor takes ProgramManager and
 * ISmartAdjustmentManager from the MvvmCross singletons. From the favorite it derives each
 * displayed part: microphone and device volume sliders, a based-on line with the program name and
 * environment icon, sound enhancer sliders, gain, and the TSG section. When the favorite has an
 * active smart button key, it also adds up to three toggles for the environment's adjustments. All
 * of this is filled once, during construction.
 */
using System;
using System.Collections.ObjectModel;
using Gandalf.Home.SmartAdjust;
using MvvmCross.Platform;
using Model;
using Resources;
using Gandalf.ViewModels.Common;
using Gandalf.Utils;

namespace Gandalf.ViewModels.Favorites
{
	public class SectionSummaryViewModel : SectionContentViewModel
	{
		ProgramManager programManager;
		ISmartAdjustmentManager smartAdjustmentManager;
        VolumeSliderViewModel volVM;
        VolumeSliderViewModel devVolVM;

        /// <summary>
        /// Created inline so TSGFavoriteSection is never null; the constructor fills it from the
        /// favorite as its last step.
        /// </summary>
        TSGFavoriteDetailsViewModel tsgFavoriteSection = new TSGFavoriteDetailsViewModel();

        public LabelViewModel BasedOnText { get; set; }
        public IconViewModel BasedOnIcon { get; set; }

        public LabelViewModel VolumeText { get; set; }
        public LabelViewModel VolumeLeftText { get; set; }
        public LabelViewModel VolumeRightText { get; set; }

        public VolumeSliderViewModel MicrophoneVolumes { get { return volVM; } }
        public VolumeSliderViewModel DeviceVolumes { get { return devVolVM; } }

        public AdvancedFeatureSliderViewModel LeftVolumeSlider { get; set; }
        public AdvancedFeatureSliderViewModel RightVolumeSlider { get; set; }

        public GainViewModel FavoritesGainViewModel { get; set; }

        public LabelViewModel SoundEnhancerTitle { get; set; }
        public SoundEnhancerSliderViewModel FavoritesSoundEnhancerSliders { get; set; }

        public LabelViewModel SmartButtonSectionTitle { get; set; }
        public ToggleViewModel<SmartAdjustmentDefinition> FirstSmartButton { get; set; }
        public ToggleViewModel<SmartAdjustmentDefinition> SecondSmartButton { get; set; }
        public ToggleViewModel<SmartAdjustmentDefinition> ThirdSmartButton { get; set; }

        public TSGFavoriteDetailsViewModel TSGFavoriteSection
        {
            get { return tsgFavoriteSection; }
            set { SetProperty(ref tsgFavoriteSection, value, "TSGFavoriteSection"); }
        }

        public SectionSummaryViewModel(Favorite favorite)
        {
            programManager = Mvx.GetSingleton<ProgramManager>();
	        smartAdjustmentManager = Mvx.GetSingleton<ISmartAdjustmentManager>();

            volVM = new VolumeSliderViewModel();
            devVolVM = new VolumeSliderViewModel();

            volVM.PrepareMicrophoneSliders(favorite);
            devVolVM.PrepareDeviceSliders(favorite);

            LabelViewModel BasedOn = new LabelViewModel();
            // TrimEnd removes trailing whitespace from the localized prefix, so exactly one space,
            // the one from the format string, separates it from the program name.
            BasedOn.Text = string.Format("{0} {1}", Resources.Strings.FavoriteDetailsSectionHeaderSubtitleBasedOn.TrimEnd (), programManager.GetProgramName ((ProgramIndex)favorite.ProgramIndex));
            BasedOn.FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft;
            BasedOnText = BasedOn;

            BasedOnIcon = new IconViewModel { IconName = ImageResourceFactory.ImageFromEnvironmentID(favorite.ProgramEnvironmentId, IconSize.IconExtraSmall), NormalColor = SharedThemeManager.LightTheme.Element };

            VolumeText = new LabelViewModel { Text = Resources.Strings.FavoriteDetailsSummaryVolumeSectionHeader, FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft };
            // Text is read once from the microphone sliders here, so these labels show the values
            // at construction time.
            VolumeLeftText = new LabelViewModel { Text = volVM.LeftVolumeSlider.FeatureValue.Text, FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft };
            VolumeRightText = new LabelViewModel { Text = volVM.RightVolumeSlider.FeatureValue.Text, FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft };

            SmartButtonSectionTitle = new LabelViewModel { Text = Resources.Strings.HelpChapterTitleQuickButtons, FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft };
            // These expose the same slider instances held by MicrophoneVolumes.
            LeftVolumeSlider = volVM.LeftVolumeSlider;
            RightVolumeSlider = volVM.RightVolumeSlider;

            SoundEnhancerTitle = new LabelViewModel { Text = Resources.Strings.HelpChapterTitleSoundEnhancer, FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft };
            SetupSoundEnhancer(favorite);

            // Smart buttons are built only when the favorite has a non-blank active key; otherwise
            // all three toggle properties stay null.
            if (!String.IsNullOrWhiteSpace(favorite.ActiveSmartButtonKey))
            {
                // The adjustments are looked up by the favorite's program index and environment
                // id. At least two entries must exist, because the first two toggle builders index
                // them without a count check.
                ObservableCollection<SmartAdjustmentDefinition> SmartButtons = smartAdjustmentManager.GetAdjustmentFromEnvironment((int)favorite.ProgramIndex, (int)favorite.ProgramEnvironmentId).Adjustments;

                CreateToggleButton1(SmartButtons, favorite);
                CreateToggleButton2(SmartButtons, favorite);
                CreateToggleButton3(SmartButtons, favorite);
            }

            FavoritesGainViewModel = new GainViewModel(favorite, programManager.hearingSystem);

            tsgFavoriteSection.ReflectFromFavorite(favorite);
        }

        private void SetupSoundEnhancer(Favorite favorite)
        {
            // Constructed through the IoC container so its dependencies are resolved, then set
            // from the favorite.
            FavoritesSoundEnhancerSliders = Mvx.IocConstruct<SoundEnhancerSliderViewModel>();
            FavoritesSoundEnhancerSliders.ReflectFromFavorite(favorite);
        }

        /// <summary>
        /// The label is the localized resource named by the adjustment's Key, with spaces turned
        /// into line breaks, so a two-word name shows on two lines. The toggle starts selected when
        /// the adjustment's Id equals the favorite's ActiveSmartButtonKey.
        /// </summary>
        void CreateToggleButton1(ObservableCollection<SmartAdjustmentDefinition> SmartButtons, Favorite favorite)
        {
            string smartButton1Label = Strings.ResourceManager.GetString(SmartButtons[0].Key, Strings.Culture).Replace(" ", "\n");

            FirstSmartButton = new ToggleViewModel<SmartAdjustmentDefinition>(smartButton1Label, SmartButtons[0]);
            FirstSmartButton.IsSelected = SmartButtons[0].Id == favorite.ActiveSmartButtonKey;
        }

        void CreateToggleButton2(ObservableCollection<SmartAdjustmentDefinition> SmartButtons, Favorite favorite)
        {
            string smartButton2Label = Strings.ResourceManager.GetString(SmartButtons[1].Key, Strings.Culture).Replace(" ", "\n");

            SecondSmartButton = new ToggleViewModel<SmartAdjustmentDefinition>(smartButton2Label, SmartButtons[1]);
            SecondSmartButton.IsSelected = SmartButtons[1].Id == favorite.ActiveSmartButtonKey;
        }

        void CreateToggleButton3(ObservableCollection<SmartAdjustmentDefinition> SmartButtons, Favorite favorite)
        {
            // A third toggle is made only when more than two adjustments exist, so
            // ThirdSmartButton may stay null.
            if (SmartButtons.Count > 2)
            {
                string smartButton3Label = Strings.ResourceManager.GetString(SmartButtons[2].Key, Strings.Culture).Replace(" ", "\n");

                ThirdSmartButton = new ToggleViewModel<SmartAdjustmentDefinition>(smartButton3Label, SmartButtons[2]);
                ThirdSmartButton.IsSelected = SmartButtons[2].Id == favorite.ActiveSmartButtonKey;
            }
        }
	}
}
