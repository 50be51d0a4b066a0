/*
 * Holds the noise-generator controls: a left (highpass) and right (lowpass) cutoff chosen from a
 * fixed option table, an amplitude that reads as zero unless selected, a nature animation, and a
 * click that turns natural sounds off. A static constructor gives each table entry an evenly
 * spaced slider position. Each instance picks a table, D1 or P6, from the best-state instrument's
 * gain info and stores it in the static TSGFrequencyValues, which lookups and Values read.
 * Selecting a cutoff reports it to tracking, stores it, then writes it to every instrument's
 * selected program.
 */
using System.Collections.Generic;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Newtonsoft.Json;

namespace Gandalf.ViewModels.FineTuning
{
    public class TSGNoiseViewModel : MvxViewModel
    {
        private bool enabled;
        private bool selected;

        /// <summary>
        /// The active table, shared by all instances; each constructor overwrites it, so the most
        /// recently built instance decides what every lookup and every Values read sees.
        /// </summary>
        public static List<TSGFrequenceValue> TSGFrequencyValues;

        /// <summary>
        /// Ordered from low to high: "Off" and the highpass cutoffs on the left side, 2000Hz usable
        /// on both sides, then the lowpass cutoffs and a right-side "Off". "Off" appears twice, and
        /// only Side tells the two entries apart.
        /// </summary>
        public static readonly List<TSGFrequenceValue> TSGFrequencyValuesP6 = new List<TSGFrequenceValue> {
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValueOff", Value="Off", Side=TSGFrequenceSide.Left },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValue500Hz", Value="500Hz", Side=TSGFrequenceSide.Left },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValue750Hz", Value="750Hz", Side=TSGFrequenceSide.Left },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValue1000Hz", Value="1000Hz", Side=TSGFrequenceSide.Left },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValue1500Hz", Value="1500Hz", Side=TSGFrequenceSide.Left },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValue2000Hz", Value="2000Hz", Side=TSGFrequenceSide.Both },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgLowpassValue3000Hz", Value="3000Hz", Side=TSGFrequenceSide.Right },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgLowpassValue4000Hz", Value="4000Hz", Side=TSGFrequenceSide.Right },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgLowpassValue5000Hz", Value="5000Hz", Side=TSGFrequenceSide.Right },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgLowpassValue6000Hz", Value="6000Hz", Side=TSGFrequenceSide.Right },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgLowpassValueOff", Value="Off", Side=TSGFrequenceSide.Right },
        };

        /// <summary>
        /// Same layout as P6 with an extra 8000Hz lowpass entry, for 12 options in all.
        /// </summary>
        public static readonly List<TSGFrequenceValue> TSGFrequencyValuesD1 = new List<TSGFrequenceValue> {
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValueOff", Value="Off", Side=TSGFrequenceSide.Left },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValue500Hz", Value="500Hz", Side=TSGFrequenceSide.Left },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValue750Hz", Value="750Hz", Side=TSGFrequenceSide.Left },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValue1000Hz", Value="1000Hz", Side=TSGFrequenceSide.Left },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValue1500Hz", Value="1500Hz", Side=TSGFrequenceSide.Left },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgHighpassValue2000Hz", Value="2000Hz", Side=TSGFrequenceSide.Both },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgLowpassValue3000Hz", Value="3000Hz", Side=TSGFrequenceSide.Right },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgLowpassValue4000Hz", Value="4000Hz", Side=TSGFrequenceSide.Right },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgLowpassValue5000Hz", Value="5000Hz", Side=TSGFrequenceSide.Right },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgLowpassValue6000Hz", Value="6000Hz", Side=TSGFrequenceSide.Right },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgLowpassValue8000Hz", Value="8000Hz", Side=TSGFrequenceSide.Right },
            new TSGFrequenceValue { ValueKey = "FavoritesDetailsTsgLowpassValueOff", Value="Off", Side=TSGFrequenceSide.Right },
        };

        /// <summary>
        /// Each position is i/(Count-1), which spreads the entries evenly from 0 to 1. In P6's 11
        /// entries, 500Hz at index 1 gets 0.1 and the right "Off" gets 1.0; D1's 12 entries step by
        /// 1/11.
        /// </summary>
        static TSGNoiseViewModel()
        {
            for (int i = 0; i < TSGFrequencyValuesP6.Count; i++)
                TSGFrequencyValuesP6[i].Position = (float)i / (float)(TSGFrequencyValuesP6.Count - 1);
            for (int i = 0; i < TSGFrequencyValuesD1.Count; i++)
                TSGFrequencyValuesD1[i].Position = (float)i / (float)(TSGFrequencyValuesD1.Count - 1);


            // P6 stays the active table until an instance constructor chooses otherwise.
            TSGFrequencyValues = TSGFrequencyValuesP6;
        }

        public TSGNoiseViewModel(TSGViewModel owner)
        {
            this.owner = owner;
            // The noise click turns natural sounds off through the sibling model, which also
            // writes "Off" to the instruments when that model is enabled.
            this.click = new MvxCommand(() => { owner.NaturalSounds.SelectedButton("Off"); });


            // Needs a current hearing system that has an instrument; the D1 table is chosen when
            // that instrument's gain info reports IsD1.
            if (owner.Owner.hearingModel.CurrentHearingSystem.GetHearingInstrumentWithBestAvailableState().GainInfo.IsD1)
            {
                TSGFrequencyValues = TSGFrequencyValuesD1;
            }
            else
            {
                TSGFrequencyValues = TSGFrequencyValuesP6;
            }

            // Default and current values start as the same entries. Left is index 1, which is
            // 500Hz in both tables, and right is the last entry, the right-side "Off", so at start
            // the highpass is 500Hz and the lowpass is off.
            this.LeftDefaultValue = this.LeftValue = TSGFrequencyValues[1];
            this.RightDefaultValue = this.RightValue = TSGFrequencyValues[TSGFrequencyValues.Count - 1];

			this.SelectLeftFrequenceCommand = new MvxCommand<TSGFrequenceValue>(SelectLeftFrequence); 
			this.SelectRightFrequenceCommand = new MvxCommand<TSGFrequenceValue>(SelectRightFrequence);
        }

        /// <summary>
        /// Scans the active table and returns the first entry whose Value matches exactly and whose
        /// Side is the requested side or Both, or null if none does. ("Off", Left) returns index 0,
        /// ("Off", Right) returns the last entry, and "2000Hz" matches for either side.
        /// </summary>
        public static TSGFrequenceValue FindFrequenceWithValue(string value, TSGFrequenceSide side)
        {
            foreach (TSGFrequenceValue fv in TSGFrequencyValues)
            {
                if ((fv.Side == side || fv.Side == TSGFrequenceSide.Both) && value == fv.Value)
                    return fv;
            }

            return null;
        }


        /// <summary>
        /// This setter and the three that follow store null when the value is missing from the
        /// active table for that side, for example "3000Hz" on the left.
        /// </summary>
        public void SetLeftValue(string value)
        {
            this.LeftValue = FindFrequenceWithValue(value, TSGFrequenceSide.Left);
        }

        public void SetDefaultLeftValue(string value)
        {
            this.LeftDefaultValue = FindFrequenceWithValue(value, TSGFrequenceSide.Left);
        }

        public void SetRightValue(string value)
        {
            this.RightValue = FindFrequenceWithValue(value, TSGFrequenceSide.Right);
        }

        public void SetDefaultRightValue(string value)
        {
            this.RightDefaultValue = FindFrequenceWithValue(value, TSGFrequenceSide.Right);
        }

        private TSGViewModel owner;

        private TSGNatureAnimation natureAnimation;



        /// <summary>
        /// Runs in order: tracking, then LeftValue, then a write of the value to every instrument's
        /// selected program under the highpass feature name. Tracking records it as the low cutoff
        /// and labels the sound type from the owner's visible controls.
        /// </summary>
        private void SelectLeftFrequence(TSGFrequenceValue value)
        {
            var programManager = Mvx.GetSingleton<ProgramManager>();
            global::Common.Tracking.TSGTracker.SetLowCutoffFrequency((uint)programManager.GetCurrentSelectedProgramIndex().Value, programManager.GetCurrentSelectedEnvironmentID(), value.Value,TrackSoundType(owner.VisibleControls));
            LeftValue = value;

            IHearingModel hearingModel = Mvx.GetSingleton<IHearingModel>();
            IHearingSystem hearingSystem = hearingModel.CurrentHearingSystem;
            foreach (IHearingInstrument hearingInstrument in hearingSystem.HearingInstruments)
            {
                ((IAdvancedFeatures)hearingInstrument.GetSelectedProgram()).SetCurrentFeatureValueForFeatureWithName("Tsg.HighpassCutoffFrequency", value.Value, true);
            }
        }

        /// <summary>
        /// Mirror of SelectLeftFrequence for the right side: it writes the lowpass feature and
        /// tracks the value as the high cutoff.
        /// </summary>
        private void SelectRightFrequence(TSGFrequenceValue value)
        {
            var programManager = Mvx.GetSingleton<ProgramManager>();
            global::Common.Tracking.TSGTracker.SetHighCutoffFrequency((uint)programManager.GetCurrentSelectedProgramIndex().Value, programManager.GetCurrentSelectedEnvironmentID(), value.Value, TrackSoundType(owner.VisibleControls));
            RightValue = value;

            IHearingModel hearingModel = Mvx.GetSingleton<IHearingModel>();
            IHearingSystem hearingSystem = hearingModel.CurrentHearingSystem;
            foreach (IHearingInstrument hearingInstrument in hearingSystem.HearingInstruments)
            {
                ((IAdvancedFeatures)hearingInstrument.GetSelectedProgram()).SetCurrentFeatureValueForFeatureWithName("Tsg.LowpassCutoffFrequency", value.Value, true);
            }


        }

		MvxCommand<TSGFrequenceValue> selectLeftFrequenceCommand;
		public MvxCommand<TSGFrequenceValue> SelectLeftFrequenceCommand
		{
			get
			{
				return selectLeftFrequenceCommand;
			}
			set
			{
				if (SetProperty(ref selectLeftFrequenceCommand, value))
				{
				}
			}
		}

		MvxCommand<TSGFrequenceValue> selectRightFrequenceCommand;
		public MvxCommand<TSGFrequenceValue> SelectRightFrequenceCommand
		{
			get
			{
				return selectRightFrequenceCommand;
			}
			set
			{
				if (SetProperty(ref selectRightFrequenceCommand, value))
				{
				}
			}
		}



		/// <summary>
		/// Reads the static table, so it shows the choice made by the last instance built; no
		/// change notification is raised when that table is replaced.
		/// </summary>
		public List<TSGFrequenceValue> Values
		{
			get { return TSGFrequencyValues; }
		}

		/// <summary>
		/// The defaults change only at construction and through SetDefaultLeftValue and
		/// SetDefaultRightValue, never through the selection commands.
		/// </summary>
		private TSGFrequenceValue leftDefaultValue;
		public TSGFrequenceValue LeftDefaultValue
		{
			get
			{
				return leftDefaultValue;
			}
			set
			{
				if (SetProperty(ref leftDefaultValue, value))
				{
				}
			}
		}

		private TSGFrequenceValue rightDefaultValue;
		public TSGFrequenceValue RightDefaultValue
		{
			get
			{
				return rightDefaultValue;
			}
			set
			{
					if (SetProperty(ref rightDefaultValue, value))
					{
					}
			}
		}

		private TSGFrequenceValue leftValue;
		public TSGFrequenceValue LeftValue
		{
			get
			{
				return leftValue;
			}
			set
			{
				if (SetProperty(ref leftValue, value))
				{
				}
			}
		}

		private TSGFrequenceValue rightValue;
		public TSGFrequenceValue RightValue
		{
			get
			{
				return rightValue;
			}
			set
			{
				if (SetProperty(ref rightValue, value))
				{
				}
			}
		}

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
                }
            }
        }

        /// <summary>
        /// A change in selection also raises a notification for Amplitude, because the Amplitude
        /// getter depends on this flag.
        /// </summary>
        public bool Selected
        {
            get { return selected; }
            set
            {
                if (SetProperty(ref selected, value))
                {
                    RaisePropertyChanged(() => Amplitude);
                }
            }
        }

        float amplitude;
        /// <summary>
        /// Returns the stored amplitude only while Selected is true and 0 otherwise; the stored
        /// value is kept, so selecting again brings it back. For a stored 0.7, it reads 0 when
        /// Selected is false and 0.7 when true.
        /// </summary>
        public float Amplitude
        {
            get
            {
                return selected ? amplitude : 0;
            }
            set
            {
                if (SetProperty(ref amplitude, value))
                {
                }
            }
        }

        /// <summary>
        /// Assigning any non-null animation zeroes the stored amplitude first; assigning null, as
        /// "Off" does, leaves the amplitude unchanged.
        /// </summary>
        public TSGNatureAnimation NatureAnimation
        {
            get
            {
                return natureAnimation;
            }
            set
            {
                if (value != null)
                    Amplitude = 0;

                SetProperty(ref natureAnimation, value);
            }
        }

        IMvxCommand click;
        public IMvxCommand Click
        {
            get { return click; }

            set
            {
                if (SetProperty(ref click, value))
                {
                }
            }
        }

        /// <summary>
        /// Turns the visible-control flags into a tracking label. If both flags are set, the later
        /// check wins and gives "Sound Variation"; if neither is set, the label is an empty string.
        /// </summary>
        private string TrackSoundType(TSGControlVisible visibleControl)
        {
            var trackType = "";
            if (visibleControl.HasFlag(TSGControlVisible.NatureSounds))
                trackType = "Nature Sounds";
            if (visibleControl.HasFlag(TSGControlVisible.AmplitudeModulation))
                trackType = "Sound Variation";
            return trackType;
        }
    }
}
