/*
 * Builds and drives a grid of natural-sound buttons. The constructor reads the feature list from
 * an embedded JSON resource and creates one button per entry, titled from the localized strings.
 * Clicking a button selects its value and reports the choice to tracking. Selection runs inside
 * the owner's DelayHearingUpdates callback: it marks the matching button, sets the noise model's
 * animation, deselects the amplitude buttons, and can write the value to each instrument's
 * selected program. Setting Enabled here passes the new state on to every button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Newtonsoft.Json;

namespace Gandalf.ViewModels.FineTuning
{
    public class TSGNaturalSoundsViewModel : MvxViewModel
    {
        /// <summary>
        /// Parent view model; selection reaches its Noise, Amplitude and Owner members.
        /// </summary>
        private TSGViewModel owner;

        private int columnCount;
		public int ColumnCount
		{
			get
			{
				return columnCount;
			}
			set
			{
				if (SetProperty(ref columnCount, value))
				{
				}
			}
		}

		ObservableCollection<TSGButtonViewModel> buttons;
		public ObservableCollection<TSGButtonViewModel> Buttons
		{
			get
			{
				return buttons;
			}
			set
			{
				if (SetProperty(ref buttons, value))
				{
				}
			}
		}

        bool enabled = true;
        public bool Enabled
        {
            get
            {
                return enabled;  
            }
            set
            {
                if (SetProperty(ref enabled, value))
                {
                    // Updates the buttons that already exist; a button created later copies the
                    // enabled field in CreateNaturalSoundButton instead.
                    foreach (TSGButtonViewModel b in Buttons)
                        b.Enabled = value; 
                }
            }
        }

        public TSGNaturalSoundsViewModel(TSGViewModel owner)
        {
            this.owner = owner;
            this.ColumnCount = 3;

			// Created before any button is added, because the Enabled setter iterates this
			// collection.
			this.Buttons = new ObservableCollection<TSGButtonViewModel>();

            // Throws if the embedded resource is missing.
            var features = LoadFeatures();

            foreach(var feature in features)
            {
                // Each feature becomes one button, in file order, labelled by the string that its
                // TitleKey selects in the current culture.
                Buttons.Add(CreateNaturalSoundButton(Resources.Strings.ResourceManager.GetString(feature.TitleKey, Resources.Strings.Culture),feature.Background,feature.Value,feature.IconName)); 
            }
        }


        /// <summary>
        /// Re-reads and parses the JSON on every call, then returns the first entry whose Value
        /// equals featureValue exactly (case-sensitive), or null if no entry does.
        /// </summary>
        public static Gandalf.ViewModels.FineTuning.DAO.TSGFeatureDAO FindFeatureForValue(string featureValue)
        {
            var featureList = LoadFeatures();

            var feature = featureList.FirstOrDefault(e => e.Value == featureValue);
            return feature;
        }

        /// <summary>
        /// Loads the embedded tsgfeatures.json resource from the assembly that holds
        /// Resources.Strings and deserializes it as a list of feature entries. Nothing is cached,
        /// so every caller pays for a full read and parse. If the resource is missing, the method
        /// throws.
        /// </summary>
        public static List<Gandalf.ViewModels.FineTuning.DAO.TSGFeatureDAO> LoadFeatures(){


            var assembly = typeof(Resources.Strings).GetTypeInfo().Assembly;
			Stream stream = assembly.GetManifestResourceStream("Resources.tsgfeatures.json");
			if (stream != null)
			{
				var reader = new StreamReader(stream);
                var list = JsonConvert.DeserializeObject<List<Gandalf.ViewModels.FineTuning.DAO.TSGFeatureDAO>>(reader.ReadToEnd());
                return list;
			}
            else
                throw new Exception(string.Format("Could not load Resources.tsgfeatures.json from the Assembly"));
          }

        /// <summary>
        /// Maps a natural-sound value to one of the shared static animations by exact string match.
        /// Any other value, including "Off" or a JSON value not listed here, returns null, which
        /// clears the noise animation.
        /// </summary>
        internal TSGNatureAnimation NatureSoundFromValue(string value)
        {
            switch (value)
            {
                case "Brook":
                    return WaterCreekAnimation;
                case "Ocean surf":
                    return BeachSurfAnimation;
                case "Ocean waves":
                    return OceanAnimation;
                case "Idyllic beach":
                    return CalmingWavesAnimation;
                case "Beach waves on rock":
                    return BreakingWavesAnimation;
                case "Ocean waves on shore":
                    return ShorelineAnimation;
                default: //"Off"
                    return null;
            }
        }

        /// <summary>
        /// Does nothing while this model is disabled. With writeToHi set to false, only view state
        /// changes and no instrument is written.
        /// </summary>
        internal void SelectedButton(string value, bool writeToHi = true)
        {
            if (Enabled)
            {

                var hearingModel = Mvx.GetSingleton<IHearingModel>();
                
                owner.Owner.DelayHearingUpdates(() => {
                    foreach (var naturalSoundButton in Buttons)
                    {
                        // Selects every button whose Value equals the chosen value and deselects
                        // the rest, so a value that matches no button leaves all of them
                        // deselected.
                        naturalSoundButton.Selected = naturalSoundButton.Value == value;
                    }

                    // A non-null animation also zeroes the noise model's amplitude inside that
                    // setter.
                    this.owner.Noise.NatureAnimation = NatureSoundFromValue(value);

                    // The loop casts each amplitude button to TSGAmplitudeButtonViewModel, so that
                    // collection must hold only that type.
                    foreach (TSGAmplitudeButtonViewModel ampButton in owner.Amplitude.Buttons)
                    {
                        ampButton.Selected = false;
                    }


                    if (writeToHi)
                    {
                        var hearingSystem = hearingModel.CurrentHearingSystem;
                        foreach (var hi in hearingSystem.HearingInstruments)
                        {
                            // Writes only to instruments whose selected program reports a
                            // different current value, so instruments that already hold the value
                            // are not written again.
                            if ((((IAdvancedFeatures)hi.GetSelectedProgram())).GetCurrentFeatureValueNameForFeatureWithName("Tsg.NaturalSound.Unified") != value)
                                (((IAdvancedFeatures)hi.GetSelectedProgram())).SetCurrentFeatureValueForFeatureWithName("Tsg.NaturalSound.Unified", value, true);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Builds one button with the theme colors, the current enabled field, no selection, its
        /// value and icon, and a title split into lines.
        /// </summary>
        private TSGButtonViewModel CreateNaturalSoundButton(string title, string dropimage, string unifiedValue, string iconName) {
			var button = new TSGButtonViewModel();

            // Resolved once here and captured by the click lambda for later tracking calls.
            var programManager = Mvx.GetSingleton<ProgramManager>();


			button.DisabledColor = SharedThemeManager.DarkTheme.DividerSubtle;
			button.NormalColor = SharedThemeManager.DarkTheme.Brand;

			button.Enabled = enabled;
			button.Selected = false;

			button.Value = unifiedValue;
            button.IconName = iconName;
            button.SetTitleText(title);


			button.Click = new MvxCommand(() =>
			{
                // Selection runs first, writing to the instruments because writeToHi defaults to
                // true, and tracking follows.
                SelectedButton(unifiedValue);
                global::Common.Tracking.TSGTracker.SetNatureSound((uint)programManager.GetCurrentSelectedProgramIndex().Value, programManager.GetCurrentSelectedEnvironmentID(), unifiedValue);

			});

			return button;
        }


        /// <summary>
        /// One shared animation instance per sound, used by every instance of this model, so a
        /// given value always maps to the same object.
        /// </summary>
        private static readonly TSGNatureAnimation BeachSurfAnimation = new BeachSurfAnimation();
        private static readonly TSGNatureAnimation BreakingWavesAnimation = new BreakingWavesAnimation();
        private static readonly TSGNatureAnimation CalmingWavesAnimation = new CalmingWavesAnimation();
        private static readonly TSGNatureAnimation OceanAnimation = new OceanAnimation();
        private static readonly TSGNatureAnimation ShorelineAnimation = new ShorelineAnimation();
        private static readonly TSGNatureAnimation WaterCreekAnimation = new WaterCreekAnimation();
    }
}
