/*
 * Maps a hearing-instrument feature's value names to integer slider positions and to evenly spaced
 * 0-to-1 slider positions. The four-argument constructor copies a name-to-integer table and drops
 * names the selected program's feature descriptor does not list. It then builds integer-to-name
 * and integer-to-text tables in the order of a given name list. Setting FeatureMaximumValue then
 * derives a float-to-integer table from that many evenly spaced steps. SetAndMapValue and
 * CalculateAndSetNextValueFromCurrentValue snap slider input to a mapped integer and push the
 * matching name to the connected instrument's selected program. Each subclass supplies the feature
 * name, the table and the step count.
 */
using Gandalf.ViewModels;
using Model;
using MvvmCross.Platform;
using System;
using System.Collections.Generic;
using Resources;

namespace Gandalf.Classes
{
    public class AdvancedFeaturesValueMapping
	{
		public string FeatureName { get; set; }

		/// <summary>
		/// Name to integer position. Several names may share one integer, as in the noise table
		/// where "Very Mild" and "Mild" are both 2.
		/// </summary>
		public Dictionary<string, int> FeatureToValueMapping { get; set; }

		/// <summary>
		/// Integer position to name. Where names share an integer, the name that comes later in the
		/// ordered name list overwrites the earlier one.
		/// </summary>
		public Dictionary<int, string> ValueToFeatureMapping { get; set; }
		 
		public Dictionary<int, string> ValueToTextMapping { get; set; }

		/// <summary>
		/// Slider float position to integer position. It is rebuilt every time FeatureMaximumValue
		/// is set.
		/// </summary>
		public Dictionary<float, int> FloatToIntegerValueMapping { get; set; }

		public const float SoundEnhancerGeneralMinimumValue = 1;

		/// <summary>
		/// Set to 5 only by the four-argument constructor, so an instance built with the empty
		/// constructor keeps 0.
		/// </summary>
		public float SoundEnhancerNoiseMaximumValue { get; private set; }

		public const float SoundEnhancerSpeechMaximumValue = 3;

		public const float SoundEnhancerWindMaximumValue = 3f;

		public const float TsgHighPassMaximumValue = 6;

		public const float TsgLowPassMaximumValue = 6;

		private float _featuremaximumValue;

		static string FeatureValueLocalizableNamePnrOff = Strings.FavoriteDetailsNoiseValueOff;
		static string FeatureValueLocalizableNamePnrVeryMild = Strings.FavoriteDetailsNoiseValueMild;
		/// <summary>
		/// Several names share one resource string here, so the seven-entry ordered list shows
		/// repeated texts.
		/// </summary>
		static string FeatureValueLocalizableNamePnrMild = Strings.FavoriteDetailsNoiseValueMild;
		static string FeatureValueLocalizableNamePnrModerate = Strings.FavoriteDetailsNoiseValueMedium;
		static string FeatureValueLocalizableNamePnrMedium = Strings.FavoriteDetailsNoiseValueMedium;
		static string FeatureValueLocalizableNamePnrStrong = Strings.FavoriteDetailsNoiseValueStrong;
		static string FeatureValueLocalizableNamePnrVeryStrong = Strings.FavoriteDetailsNoiseValueVeryStrong;

		static string FeatureValueLocalizableNameSpeechFocusAutomatic = Strings.FavoriteDetailsSpeechValueAuto;
		static string FeatureValueLocalizableNameSpeechFocusNarrow = Strings.FavoriteDetailsSpeechValueNarrow;
		static string FeatureValueLocalizableNameSpeechFocusMedium = Strings.FavoriteDetailsSpeechValueMedium;
		static string FeatureValueLocalizableNameSpeechFocusWideMild = Strings.FavoriteDetailsSpeechValueWide;
		static string FeatureValueLocalizableNameSpeechFocusWideLow = Strings.FavoriteDetailsSpeechValueWide;

		static string FeatureValueLocalizableNameWindNoiseReductionOff = Strings.FavoriteDetailsWindOff;
		static string FeatureValueLocalizableNameWindNoiseReductionMild = Strings.FavoriteDetailsWindMild;
		static string FeatureValueLocalizableNameWindNoiseReductionMedium = Strings.FavoriteDetailsWindMedium;
		static string FeatureValueLocalizableNameWindNoiseReductionStrong = Strings.FavoriteDetailsWindStrong;

		/// <summary>
		/// Returns a new list on every get. The constructor reads it by the same index as the name
		/// list, so both must stay in the same order and this one must be at least as long.
		/// </summary>
		public static IReadOnlyList<string> FeatureValueLocalizableNamePnrOrderedList
		{
			get
			{
				return new List<string>()
				{
					FeatureValueLocalizableNamePnrOff,
					FeatureValueLocalizableNamePnrVeryMild,
					FeatureValueLocalizableNamePnrMild,
					FeatureValueLocalizableNamePnrModerate,
					FeatureValueLocalizableNamePnrMedium,
					FeatureValueLocalizableNamePnrStrong,
					FeatureValueLocalizableNamePnrVeryStrong
				};
			}
		}

		public static IReadOnlyList<string> FeatureValueLocalizableNameSpeechFocusOrderedList
		{
			get
			{
				return new List<string>()
				{
					FeatureValueLocalizableNameSpeechFocusAutomatic,
					FeatureValueLocalizableNameSpeechFocusWideLow,
					FeatureValueLocalizableNameSpeechFocusWideMild,
					FeatureValueLocalizableNameSpeechFocusMedium,
					FeatureValueLocalizableNameSpeechFocusNarrow
				};
			}
		}

		public static IReadOnlyList<string> FeatureValueLocalizableNameWindNoiseReductionOrderedList
		{
			get
			{
				// Has no entry for an Off value.
				return new List<string>()
				{
					FeatureValueLocalizableNameWindNoiseReductionMild,
					FeatureValueLocalizableNameWindNoiseReductionMedium,
					FeatureValueLocalizableNameWindNoiseReductionStrong
				};
			}
		}

        // Value that the plugin uses for Auto
		public const int SpeechFocusAutomaticValue = int.MinValue;

		/// <summary>
		/// The value is the number of slider steps, not a feature integer.
		/// </summary>
		public float FeatureMaximumValue
		{
			get
			{
				return _featuremaximumValue;
			}
			internal set
			{
				_featuremaximumValue = value;

				// The integer cast truncates. For example, 5 gives steps 0, 0.25, 0.5, 0.75 and 1.
				var stepvalues = CalculateSteps((int)value);
				int i = 0;
				if (FloatToIntegerValueMapping != null)
				{
					FloatToIntegerValueMapping.Clear();
				}
				else
				{
					FloatToIntegerValueMapping = new Dictionary<float, int>();
				}

				// Once the Automatic entry is met, later entries read one step back, so Automatic
				// uses up no step. For example, with Speech in the order Automatic, 1, 2, 3 and
				// steps 0, 0.5, 1, the result is -1→-1, 0→1, 0.5→2 and 1→3.
				var subtract = 0;
				// Steps are assigned in the dictionary's enumeration order. An extra entry beyond
				// the step count would index past the end of stepvalues.
				foreach (var item in ValueToFeatureMapping)
				{
					var VarText = item.Value;
					if (FeatureToValueMapping.ContainsKey(VarText))
					{
						var integerValue = FeatureToValueMapping[VarText];
						// The step is read before the Automatic check, so the Automatic entry
						// itself still needs a valid index.
						var floatvalue = stepvalues[i - subtract];
						if (integerValue == SpeechFocusAutomaticValue)
						{
							// Værdier for Automatic tilpasses skyderen, hvor den skal have værdi 0.5
							integerValue = -1;
							floatvalue = -1;
							subtract = 1;
						}
						FloatToIntegerValueMapping[floatvalue] = integerValue;
					}
					i ++;
				}
			}
		}

	    public AdvancedFeaturesValueMapping()
	    {
			
	    }

		/// <summary>
		/// The dictionary is copied, so the unsupported-value removal below never touches the
		/// caller's table.
		/// </summary>
		public AdvancedFeaturesValueMapping(string featureName, Dictionary<string, int> featureToValueMapping, IReadOnlyList<string> featureValueNameOrderedList, IReadOnlyList<string> featureValueTextOrderedList)
		{
			FeatureName = featureName;
			FeatureToValueMapping = new Dictionary<string, int>(featureToValueMapping);
			SoundEnhancerNoiseMaximumValue = 5f;

			// This runs before the reverse tables are built, so removed names never reach them.
			RemoveUnsupportedFeatureValuesFromFeatureToValueMapping();

			ValueToFeatureMapping = new Dictionary<int, string>();
			ValueToTextMapping = new Dictionary<int, string>();
			for (var i = 0; i < featureValueNameOrderedList.Count; i++)
			{
				var name = featureValueNameOrderedList[i];
				if (FeatureToValueMapping.ContainsKey(name))
				{
					ValueToFeatureMapping[FeatureToValueMapping[name]] = name;
					// The text comes from the text list at the same index as the name.
					ValueToTextMapping[FeatureToValueMapping[name]] = featureValueTextOrderedList[i];
				}
			}
		}

		/*
		 * Convert the slider value to a valid value for the feature.
		 * Update the feature and return the mapped value.
		 */
		public float SetAndMapValue(float newRawValue)
		{
		    // If the current name is not mapped, currentValue is int.MaxValue. The difference is
		    // then hugely negative and control goes to the nearest-key search.
		    var currentValueText = CurrentFeatureValue();
		    int currentValue = SliderValueFromFeatureValue(currentValueText);

		    // Input is on the integer position scale, not 0 to 1. For example, with current 3, a
		    // raw value of 3.2 keeps 3, 3.5 moves to 4 if 4 is mapped, and 5.4 searches for the
		    // nearest key.
		    float diff = newRawValue - currentValue;

            // A move of less than 0.3 from the current position keeps the value. A move from 0.3
            // up to 1 steps one integer in that direction, or keeps the value if that neighbour
            // is absent.
            if (Math.Abs(diff) < 1)
            {
                if (Math.Abs(diff) < 0.3)
                {
                    return currentValue;
                }
                else
                {
                    var valueToSet = currentValue + ((diff < 0) ? -1 : 1);
                    if (!ValueToFeatureMapping.ContainsKey(valueToSet))
                    {
                        return currentValue;
                    }
                    var featureValue = ValueToFeatureMapping[valueToSet];
                    SetCurrentFeatureValue(featureValue);
                    return valueToSet;
                }
            }

            var closestMatch = int.MinValue;
			float smallestDiff = float.MaxValue;
			// On a tie, the strict comparison keeps the key found first.
			foreach (var feature in ValueToFeatureMapping.Keys)
			{
				float localDiff = (float)Math.Floor((double)feature) - newRawValue;
				float f = Math.Abs(localDiff);
				if (f < smallestDiff)
				{
					closestMatch = (int)Math.Floor((double)feature);
					smallestDiff = f;
				}
			}
			if (closestMatch != int.MinValue)
			{
				var closestFeatureValueName = ValueToFeatureMapping[closestMatch];
				int returnValue = closestMatch;
				// Pnr slideren kan have samme feature value som currentFeatureValue, og så skal feature settes 2 gange
				if (!closestFeatureValueName.Equals(currentValueText))
				{
					// Unlike the single-step branch, this branch writes only when the name differs
					// from the current one.
					SetCurrentFeatureValue(closestFeatureValueName);
				}
				return returnValue;
			}
			// This is reached only when no key exists.
			return (float)Math.Floor((double) newRawValue);
		}

		/// <summary>
		/// Returns the smallest key more than 0.01 above currentValue and wraps to the smallest
		/// non-negative key after the top. For example, with keys 1, 2 and 3, an input of 2 gives 3
		/// and an input of 3 gives 1. The Automatic key is negative, so neither loop selects it.
		/// </summary>
		public float CalculateAndSetNextValueFromCurrentValue(float currentValue)
		{
			int closestMatch = int.MinValue;
			float smallestDiff = float.MaxValue;
			foreach (var feature in ValueToFeatureMapping.Keys)
			{
				float localDiff = (float)Math.Floor((double)feature) - currentValue;
				if (localDiff <= 0.01f)
				{
					continue;
				}
				if (localDiff < smallestDiff)
				{
					closestMatch = (int)Math.Floor((double)feature);
					smallestDiff = localDiff;
				}
			}

			if (closestMatch == int.MinValue)
			{
				// Start from the smallest value.
                var smallestValue = float.MaxValue;
				foreach (var feature in ValueToFeatureMapping.Keys)
				{
					float floatValueToCheck = (float)Math.Floor((double)feature);
					if (floatValueToCheck < 0)
					{
						continue;
					}
					if (floatValueToCheck < smallestValue)
					{
						closestMatch = (int)Math.Floor((double)feature);
						smallestValue = floatValueToCheck;
					}
				}
			}

			var featureValue = ValueToFeatureMapping[closestMatch];
			var returnValue = closestMatch;
			var selectedProgram = GetSelectedProgramFromAnySide();
			// Apply value to devices if last sync failed
			if (selectedProgram != null && !selectedProgram.GetCurrentFeatureValueNameForFeatureWithName(this.FeatureName).Equals(featureValue))
			{
				selectedProgram.SetCurrentFeatureValueForFeatureWithName(featureValue, this.FeatureName, true);
			}
			return returnValue;
		}

		/// <summary>
		/// The dictionary indexer throws KeyNotFoundException for a name it does not hold. For
		/// Automatic the result is int.MinValue.
		/// </summary>
		public float ConvertToSliderValueFromFeatureValueName(string featureValueName)
		{
			var intValue = (int)Math.Floor((double)FeatureToValueMapping[featureValueName]);
			return intValue;
		}

		public float SliderValueFromDevice(bool convertToZeroToOneRange = false)
		{
			var valueText = CurrentFeatureValue();
			return ConvertValueFromDevice(valueText, convertToZeroToOneRange);
		}

		public float SliderDefaultValueFromDevice(bool convertToZeroToOneRange = false)
		{
			var valueText = DefaultFeatureValue();
			return ConvertValueFromDevice(valueText, convertToZeroToOneRange);
		}

		/// <summary>
		/// Null text gives 1. Otherwise the name becomes its integer, and in 0-to-1 mode that
		/// integer is looked up in FloatToIntegerValueMapping. For example, noise "Medium" gives 3
		/// and then 0.5.
		/// </summary>
		private float ConvertValueFromDevice(string valueText, bool convertToZeroToOneRange = false)
		{
			
			var text = valueText;
			if (text != null)
			{
				if (convertToZeroToOneRange)
				{
					var sliderValue = ConvertToSliderValueFromFeatureValueName(text);
					var floatValue = SliderValueFloatFromFeatureInteger((int)sliderValue);
					return floatValue;
				}
				else
				{
					return ConvertToSliderValueFromFeatureValueName(text);
				}
			}

			return 1;
		}

		/// <summary>
		/// Returns null when no hearing instrument is connected.
		/// </summary>
		private IProgram GetSelectedProgramFromAnySide()
		{
			var mvxModel = Mvx.GetSingleton<IHearingModel>();
			IHearingInstrument hi = mvxModel.CurrentHearingSystem.GetConnectedHearingInstrument();
			IProgram selectedProgram = null;
			if (hi != null)
			{
				selectedProgram = hi.GetSelectedProgram();
			}
			return selectedProgram;
		}

		private string DefaultFeatureValue()
		{
			// A new view model is built through the MvvmCross container on every call.
			SoundEnhancerViewModel aSoundEnhancerViewModel = Mvx.IocConstruct<SoundEnhancerViewModel>();
			string defaultFeatureValue = aSoundEnhancerViewModel.GetDefaultFeatureValueNameForFeature(FeatureName);
			return defaultFeatureValue;
		}

		public string CurrentFeatureValue()
		{
			SoundEnhancerViewModel aSoundEnhancerViewModel = Mvx.IocConstruct<SoundEnhancerViewModel>();
			string currentFeatureValue = aSoundEnhancerViewModel.GetCurrentFeatureValueNameForFeature(FeatureName);
			return currentFeatureValue;
		}

		private void SetCurrentFeatureValue(string newValue)
		{
			var selectedProgram = GetSelectedProgramFromAnySide();
			// Does nothing when no instrument is connected.
			selectedProgram?.SetCurrentFeatureValueForFeatureWithName(newValue, this.FeatureName, true);
		}

		/// <summary>
		/// Returns int.MaxValue when no entry holds the name.
		/// </summary>
		private int SliderValueFromFeatureValue(string featureValue)
		{
			foreach (var intValue in ValueToFeatureMapping.Keys)
			{
				var name = ValueToFeatureMapping[intValue];
				if (name.Equals(featureValue))
				{
					return intValue;
				}
			}

			return int.MaxValue;
		}

		public float SliderValueFloatFromFeatureInteger(int integerValue)
		{
			// The Automatic check sits inside the loop, so an empty map returns float.MaxValue
			// even for Automatic.
			foreach (var item in FloatToIntegerValueMapping)
			{
				if (integerValue == SpeechFocusAutomaticValue)
				{
					// Denne skal tilpasses skyderen, så den passer til setup for Automatic.
					return 0.5f;
				}
				if (item.Value == integerValue)
				{
					return item.Key;
				}
			}

			return float.MaxValue;
		}

		// Remove any FeatureValues not in the list of values supported by the feature (possibly by the selected Program)
		private void RemoveUnsupportedFeatureValuesFromFeatureToValueMapping()
		{
			var selectedProgram = GetSelectedProgramFromAnySide();
			if (selectedProgram != null)
			{
				FeatureDescriptor fd = selectedProgram.GetFeatureDescriptorForFeatureWithName(FeatureName);
				if (fd != null)
				{
					// The loop runs over a copy of the keys because removing entries while
					// enumerating the dictionary itself would throw.
					foreach (var featureValue in new List<string>(FeatureToValueMapping.Keys))
					{
						int indexOfFeatureValue = fd.GetIndexOfFeatureValueWithName(featureValue);
						// An index of -1 from the descriptor marks a name the feature does not
						// offer. With no program or no descriptor, the table is kept whole.
						if (indexOfFeatureValue == -1)
						{
							FeatureToValueMapping.Remove(featureValue);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds numberOfSteps values spread evenly from 0 to 1, computed as i/(n-1). For example,
		/// 3 gives 0, 0.5 and 1. Zero or a negative count gives null.
		/// </summary>
		public float[] CalculateSteps(int numberOfSteps)
		{
			const float slutvaerdi = 1;

			if (numberOfSteps <= 0)
			{
				return null;
			}
			var steps = new float[numberOfSteps];

			for (int i = 0; i < numberOfSteps; i++)
			{
				steps[i] = i * (1.0f / ((float)numberOfSteps - 1)) * slutvaerdi;
			}
			return steps;
		}

		/// <summary>
		/// Rounds to the nearest multiple of the step width. For example, with 5 steps the width is
		/// 0.25 and 0.6 becomes 0.5. Math.Round rounds halves to even by default, so 0.625 also
		/// becomes 0.5.
		/// </summary>
		public float CalculatedClosestStep(float futureValue)
		{
			var steps = CalculateSteps((int)FeatureMaximumValue);
			var stepvalue = steps[1] - steps[0];
			var result = Math.Round(futureValue / stepvalue);
			return (float)(result * stepvalue);
		}
	}

	public class NoiseSliderAdvancedFeaturesValueMapping : AdvancedFeaturesValueMapping 
	{
		public NoiseSliderAdvancedFeaturesValueMapping() : base(
			"Pnr.Mode",
			CreateDictionary(),
			AdvancedFeaturesGlobals.FeatureValueNamesPNROrderedList,
			AdvancedFeaturesValueMapping.FeatureValueLocalizableNamePnrOrderedList)
		{
			// This runs after the base constructor, so the tables and the maximum of 5 already
			// exist.
			FeatureMaximumValue = SoundEnhancerNoiseMaximumValue;
		}

		private static Dictionary<string, int> CreateDictionary()
		{
			var mediumStrength = 3;
			var strong = 4;
			var veryStrongStrength = 5;

			var dictionary = new Dictionary<string, int>();
			dictionary.Add("Off", 1);
			dictionary.Add("Very Mild", 2);
			dictionary.Add("Mild", 2);
			dictionary.Add("Moderate", mediumStrength);
			dictionary.Add("Medium", mediumStrength);
			dictionary.Add("Strong", strong);
			dictionary.Add("Very Strong", veryStrongStrength);

			return dictionary;
		}
	}

	public class SpeechSliderAdvancedFeaturesValueMapping : AdvancedFeaturesValueMapping
	{
		public SpeechSliderAdvancedFeaturesValueMapping() : base(
			"Speech.Focus",
			CreateDictionary(),
			AdvancedFeaturesGlobals.FeatureValueNamesSpeechFocusOrderedList,
			AdvancedFeaturesValueMapping.FeatureValueLocalizableNameSpeechFocusOrderedList)
		{
			FeatureMaximumValue = AdvancedFeaturesValueMapping.SoundEnhancerSpeechMaximumValue;
		}

		private static Dictionary<string, int> CreateDictionary()
		{
			// WideMild and WideLow share 1, so only one of them stays in ValueToFeatureMapping.
			const int narrowStrength = 3;
			const int mediumStrength = 2;
			const int wideMildStrength = 1;
			const int wideLowStrength = 1;

			var dictionary = new Dictionary<string, int>();
			dictionary.Add("SF Automatic", AdvancedFeaturesValueMapping.SpeechFocusAutomaticValue);
			dictionary.Add("SF Narrow", narrowStrength);
			dictionary.Add("SF Medium", mediumStrength);
			dictionary.Add("SF Wide Mild", wideMildStrength);
			dictionary.Add("SF Wide Low", wideLowStrength);
			return dictionary;
		}
	}

	public class WindSliderAdvancedFeaturesValueMapping : AdvancedFeaturesValueMapping
	{
		public WindSliderAdvancedFeaturesValueMapping() : base(
			"WindNoiseReduction",
			CreateDictionary(),
			AdvancedFeaturesGlobals.FeatureValueNamesWindNoiseReductionOrderedList,
			AdvancedFeaturesValueMapping.FeatureValueLocalizableNameWindNoiseReductionOrderedList) 
		{
			FeatureMaximumValue = AdvancedFeaturesValueMapping.SoundEnhancerWindMaximumValue;
		}

		private static Dictionary<string, int> CreateDictionary()
		{
			const int mild = 1;
			const int medium = 2;
			const int strong = 3;

			var dictionary = new Dictionary<string, int>();
			dictionary.Add("Mild", mild);
			dictionary.Add("Medium", medium);
			dictionary.Add("Strong", strong);
			return dictionary;
		}
	}

	public class AmplitudeModulationAdvancedFeaturesValueMapping : AdvancedFeaturesValueMapping
	{
		/// <summary>
		/// Uses the empty base constructor, so no feature name, tables or maximum are set.
		/// </summary>
		public AmplitudeModulationAdvancedFeaturesValueMapping() { }

		private static Dictionary<string, int> CreateDictionary()
		{
			const int mild = 2;
			const int moderate = 3;
			const int strong = 4;

			var dictionary = new Dictionary<string, int>();
			dictionary.Add("Off", 1);
			dictionary.Add("Mild", mild);
			dictionary.Add("Moderate", moderate);
			dictionary.Add("Strong", strong);
			return dictionary;
		}
	}

	public class AmplitudeModulationImageNameAdvancedFeaturesValueMapping : AdvancedFeaturesValueMapping
	{
		public AmplitudeModulationImageNameAdvancedFeaturesValueMapping() { }

		private static Dictionary<string, int> CreateDictionary()
		{
			const int mild = 2;
			const int moderate = 3;
			const int strong = 4;

			var dictionary = new Dictionary<string, int>();
			dictionary.Add("Off", 1);
			dictionary.Add("Mild", mild);
			dictionary.Add("Moderate", moderate);
			dictionary.Add("Strong", strong);
			return dictionary;
		}
	}

	public class HighpassSliderAdvancedFeaturesValueMapping : AdvancedFeaturesValueMapping
	{
		public HighpassSliderAdvancedFeaturesValueMapping() : base(
			AdvancedFeaturesGlobals.FeatureNameHighpassCutoffFrequency,
			CreateDictionary(),
			AdvancedFeaturesGlobals.FeatureValueNamesHighpassCutoffFrequencyOrderedList,
			AdvancedFeaturesGlobals.FeatureValueNamesHighpassCutoffFrequencyOrderedList)
		{
			FeatureMaximumValue = AdvancedFeaturesValueMapping.TsgHighPassMaximumValue;
		}

		private static Dictionary<string, int> CreateDictionary()
		{
			const int tsglow = 2;
			const int hz750 = 3;
			const int hz1000 = 4;
			const int hz1500 = 5;
			const int tsghigh = 6;

			var dictionary = new Dictionary<string, int>();
			dictionary.Add("Off", 1);
			dictionary.Add("500Hz", tsglow);
			dictionary.Add("750Hz", hz750);
			dictionary.Add("1000Hz", hz1000);
			dictionary.Add("1500Hz", hz1500);
			dictionary.Add("2000Hz", tsghigh);
			return dictionary;
		}
	}

	public class LowpassSliderAdvancedFeaturesValueMapping : AdvancedFeaturesValueMapping
	{
		public LowpassSliderAdvancedFeaturesValueMapping() : base(
			AdvancedFeaturesGlobals.FeatureNameLowpassCutoffFrequency,
			CreateDictionary(),
			AdvancedFeaturesGlobals.FeatureValueNamesLowpassCutoffFrequencyOrderedList,
			AdvancedFeaturesGlobals.FeatureValueNamesLowpassCutoffFrequencyOrderedList)
		{
			FeatureMaximumValue = AdvancedFeaturesValueMapping.TsgLowPassMaximumValue;
		}

		private static Dictionary<string, int> CreateDictionary()
		{
			const int tsglow = 1;
			const int hz3000 = 2;
			const int hz4000 = 3;
			const int hz5000 = 4;
			const int hz6000 = 5;

            var dictionary = new Dictionary<string, int>();
			dictionary.Add("2000Hz", tsglow);
			dictionary.Add("3000Hz", hz3000);
			dictionary.Add("4000Hz", hz4000);
			dictionary.Add("5000Hz", hz5000);
			dictionary.Add("6000Hz", hz6000);
			// Off sits at the top position, 6, while in the high-pass table it sits at the bottom,
			// 1.
			dictionary.Add("Off", 6);
			return dictionary;
		}
	}

	public class NatucyveZoSliderAdvancedFeaturesValueMapping : AdvancedFeaturesValueMapping
	{
		/// <summary>
		/// Uses the empty base constructor, so no feature name, tables or maximum are set.
		/// </summary>
		public NatucyveZoSliderAdvancedFeaturesValueMapping()
		{
		}

		private static Dictionary<string, int> CreateDictionary()
		{
			const int beachWavesOnRock = 2;
			const int brook = 3;
			const int idyllicBeach = 4;
			const int oceanSurf = 5;
			const int oceanWaves = 6;
			const int oceanWavesOnShore = 7;

			var dictionary = new Dictionary<string, int>();
			dictionary.Add("Off", 1);
			dictionary.Add("Beach waves on rock", beachWavesOnRock);
			dictionary.Add("Brook", brook);
			dictionary.Add("Idyllic beach", idyllicBeach);
			dictionary.Add("Ocean surf", oceanSurf);
			dictionary.Add("Ocean waves", oceanWaves);
			dictionary.Add("Ocean waves on shore", oceanWavesOnShore);
			return dictionary;
		}
	}

	public class NatucyveZoImageNameAdvancedFeaturesValueMapping : AdvancedFeaturesValueMapping
	{
		public NatucyveZoImageNameAdvancedFeaturesValueMapping()
		{
		}

		private static Dictionary<string, int> CreateDictionary()
		{
			const int beachWavesOnRock = 2;
			const int brook = 3;
			const int idyllicBeach = 4;
			const int oceanSurf = 5;
			const int oceanWaves = 6;
			const int oceanWavesOnShore = 7;

			var dictionary = new Dictionary<string, int>();
			dictionary.Add("Off", 1);
			dictionary.Add("Beach waves on rock", beachWavesOnRock);
			dictionary.Add("Brook", brook);
			dictionary.Add("Idyllic beach", idyllicBeach);
			dictionary.Add("Ocean surf", oceanSurf);
			dictionary.Add("Ocean waves", oceanWaves);
			dictionary.Add("Ocean waves on shore", oceanWavesOnShore);
			return dictionary;
		}
	}
}
