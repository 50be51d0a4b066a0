/*
 * Defines the string keys of the sound-enhancer and tinnitus features, the string names of their
 * values, and lists built from those constants. The lists cover which feature keys belong to each
 * device level, which keys each tinnitus mode lists as required, and each feature's values in a
 * fixed order, so a value's list position can serve as its rank. Every list property builds a new
 * List on each read, so callers do not share one instance. Two static methods translate
 * NatucyveZos values between a unified form, with one name per sound, and a side-specific form
 * ending in -Left or -Right, chosen by a HearingInstrumentSide.
 */
namespace Model
{
    using System.Collections.Generic;

    public static class AdvancedFeaturesGlobals
    {
        // Features
        public const string FeatureNamePNR = "Pnr.Mode";
        /// <summary>
        /// Each of the six sound-enhancer keys is a distinct string, so a key alone identifies its
        /// feature; the value names below do not share that property.
        /// </summary>
        public const string FeatureNameBeamwidthLevel = "Directionality.BeamwidthLevel";
        public const string FeatureNameBandsplitLevel = "Directionality.BandsplitLevel";
        public const string FeatureNameSpeechFocus = "Speech.Focus";
        public const string FeatureNameWindNoiseReduction = "WindNoiseReduction";
        public const string FeatureNameImpulseNoiseReduction = "ImpulseNoiseReductionModeRecipe";
        

        // Feature values
        public const string FeatureValueNamePNRDisable = "Disable";
        /// <summary>
        /// Value names are unique only within one feature: "Off", "Mild", "Medium", "Moderate" and
        /// "Strong" recur across PNR, bandsplit, wind and impulse noise reduction, so a bare value
        /// name cannot tell which feature it came from and needs its feature key beside it.
        /// </summary>
        public const string FeatureValueNamePNROffPerEnvironment = "Off - PerEnvironment";
        /// <summary>
        /// Disable and Off - PerEnvironment are defined above but do not appear in
        /// FeatureValueNamesPNROrderedList, which starts from this Off.
        /// </summary>
        public const string FeatureValueNamePNROff = "Off";
        public const string FeatureValueNamePNRVeryMild = "Very Mild";
        public const string FeatureValueNamePNRMild = "Mild";
        public const string FeatureValueNamePNRModerate = "Moderate";
        public const string FeatureValueNamePNRMedium = "Medium";
        public const string FeatureValueNamePNRStrong = "Strong";
        public const string FeatureValueNamePNRVeryStrong = "Very Strong";
        /// <summary>
        /// Beamwidth names carry an "ABWA " prefix and speech focus names an "SF " prefix, so they
        /// do not equal the plain names of other features; Dynamic is left out of the beamwidth
        /// ordered list.
        /// </summary>
        public const string FeatureValueNameBeamwidthLevelDynamic = "ABWA Dynamic";
        public const string FeatureValueNameBeamwidthLevelWide = "ABWA Wide";
        public const string FeatureValueNameBeamwidthLevelMedium = "ABWA Medium";
        public const string FeatureValueNameBeamwidthLevelNarrow = "ABWA Narrow";
        public const string FeatureValueNameBandsplitLevelHigh = "High";
        public const string FeatureValueNameBandsplitLevelMedium = "Medium";
        public const string FeatureValueNameBandsplitLevelMild = "Mild";
        public const string FeatureValueNameBandsplitLevelLow = "Low";
        public const string FeatureValueNameSpeechFocusAutomatic = "SF Automatic";
        public const string FeatureValueNameSpeechFocusWideLow = "SF Wide Low";
        public const string FeatureValueNameSpeechFocusWideMild = "SF Wide Mild";
        public const string FeatureValueNameSpeechFocusMedium = "SF Medium";
        public const string FeatureValueNameSpeechFocusNarrow = "SF Narrow";
        /// <summary>
        /// Wind noise reduction defines Off, but its ordered list starts at Mild, whereas the
        /// impulse noise reduction list includes Off.
        /// </summary>
        public const string FeatureValueNameWindNoiseReductionOff = "Off";
        public const string FeatureValueNameWindNoiseReductionMild = "Mild";
        public const string FeatureValueNameWindNoiseReductionMedium = "Medium";
        public const string FeatureValueNameWindNoiseReductionStrong = "Strong";
        public const string FeatureValueNameImpulseNoiseReductionOff = "Off";
        public const string FeatureValueNameImpulseNoiseReductionMild = "Mild";
        public const string FeatureValueNameImpulseNoiseReductionModerate = "Moderate";
        public const string FeatureValueNameImpulseNoiseReductionStrong = "Strong";


        // Complete list of specific SoundEnhancer feature names
        public static IReadOnlyList<string> FeatureNamesSoundEnhancer
        {
             // Returns all six sound-enhancer keys, which is the union of the low-level and
             // high-level lists below; PNR, wind and impulse noise reduction appear in both of
             // those.
             get
             {
                 // A new list is built on each read, so a caller that casts the result back to
                 // List and changes it alters only the list it received.
                 List<string> names = new List<string>();
                 names.Add(AdvancedFeaturesGlobals.FeatureNamePNR);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameBeamwidthLevel);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameBandsplitLevel);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameSpeechFocus);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameWindNoiseReduction);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameImpulseNoiseReduction);
                 return names;
             }
        }

        // List of specific SoundEnhancer feature names for Low Level devices
        public static IReadOnlyList<string> FeatureNamesLowLevelSoundEnhancer
        {
             // Low-level devices get every sound-enhancer key except Speech.Focus, keeping both
             // directionality keys, beamwidth and bandsplit level.
             get
             {
                 List<string> names = new List<string>();
                 names.Add(AdvancedFeaturesGlobals.FeatureNamePNR);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameBeamwidthLevel);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameBandsplitLevel);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameWindNoiseReduction);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameImpulseNoiseReduction);
                 return names;
             }
        }

        // List of specific SoundEnhancer feature names for High Level devices
        public static IReadOnlyList<string> FeatureNamesHighLevelSoundEnhancer
        {
             // High-level devices get Speech.Focus in place of the two directionality keys; the
             // order is PNR, speech focus, wind, impulse noise reduction.
             get
             {
                 List<string> names = new List<string>();
                 names.Add(AdvancedFeaturesGlobals.FeatureNamePNR);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameSpeechFocus);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameWindNoiseReduction);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameImpulseNoiseReduction);
                 return names;
             }
        }

        // Collections of Feature Value Skeleton Names, that are in the right order
        public static IReadOnlyList<string> FeatureValueNamesPNROrderedList
        {
             // Seven entries from Off (0) to Very Strong (6), with Moderate (3) placed before
             // Medium (4); for example, IndexOf on "Mild" gives 2.
             get
             {
                 List<string> orderedList = new List<string>();
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNamePNROff);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNamePNRVeryMild);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNamePNRMild);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNamePNRModerate);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNamePNRMedium);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNamePNRStrong);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNamePNRVeryStrong);
                 return orderedList;
             }
        }
        public static IReadOnlyList<string> FeatureValueNamesBeamwidthLevelOrderedList
        {
             // Three entries, Wide (0), Medium (1) and Narrow (2); searching for ABWA Dynamic
             // gives no position.
             get
             {
                 List<string> orderedList = new List<string>();
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameBeamwidthLevelWide);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameBeamwidthLevelMedium);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameBeamwidthLevelNarrow);
                 return orderedList;
             }
        }
        public static IReadOnlyList<string> FeatureValueNamesBandsplitLevelOrderedList
        {
             // Starts at High (0) and ends at Low (3), unlike the noise-reduction lists, which
             // start from their weakest setting.
             get
             {
                 List<string> orderedList = new List<string>();
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameBandsplitLevelHigh);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameBandsplitLevelMedium);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameBandsplitLevelMild);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameBandsplitLevelLow);
                 return orderedList;
             }
        }
        public static IReadOnlyList<string> FeatureValueNamesSpeechFocusOrderedList
        {
             // Automatic comes first (0), followed by the fixed settings from Wide Low (1) to
             // Narrow (4).
             get
             {
                 List<string> orderedList = new List<string>();
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameSpeechFocusAutomatic);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameSpeechFocusWideLow);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameSpeechFocusWideMild);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameSpeechFocusMedium);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameSpeechFocusNarrow);
                 return orderedList;
             }
        }
        public static IReadOnlyList<string> FeatureValueNamesWindNoiseReductionOrderedList
        {
             // Only Mild (0), Medium (1) and Strong (2); looking up "Off" here finds no position,
             // even though FeatureValueNameWindNoiseReductionOff exists.
             get
             {
                 List<string> orderedList = new List<string>();
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameWindNoiseReductionMild);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameWindNoiseReductionMedium);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameWindNoiseReductionStrong);
                 return orderedList;
             }
        }
        public static IReadOnlyList<string> FeatureValueNamesImpulseNoiseReductionOrderedList
        {
             // Off (0) through Strong (3); these four strings equal the amplitude-modulation
             // values and overlap PNR's, so the list must be chosen by feature key before it is
             // searched.
             get
             {
                 List<string> orderedList = new List<string>();
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameImpulseNoiseReductionOff);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameImpulseNoiseReductionMild);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameImpulseNoiseReductionModerate);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameImpulseNoiseReductionStrong);
                 return orderedList;
             }
        }


        // Features
        public const string FeatureNameLowpassCutoffFrequency = "Tsg.LowpassCutoffFrequency";
        public const string FeatureNameHighpassCutoffFrequency = "Tsg.HighpassCutoffFrequency";
        public const string FeatureNameAmplitudeModulation = "Tsg.AmplitudeModulationAttenuation";
        /// <summary>
        /// The NatucyveZos key and its Unified variant carry the same sounds, per side in the first
        /// and as one shared name in the second; the two Derive methods at the end translate
        /// between them.
        /// </summary>
        public const string FeatureNameNatucyveZos = "Tsg.NaturalSound";
        public const string FeatureNameNatucyveZosUnified = "Tsg.NaturalSound.Unified";

        // Feature values
        public const string FeatureValueNameLowpassCutoffFrequencyOff = "Off";
        /// <summary>
        /// The lowpass Off value is defined just above; the ordered lowpass list puts it last,
        /// after 8000Hz, while the highpass list puts its Off first.
        /// </summary>
        public const string FeatureValueNameLowpassCutoffFrequency2000Hz = "2000Hz";
        public const string FeatureValueNameLowpassCutoffFrequency3000Hz = "3000Hz";
        public const string FeatureValueNameLowpassCutoffFrequency4000Hz = "4000Hz";
        public const string FeatureValueNameLowpassCutoffFrequency5000Hz = "5000Hz";
        public const string FeatureValueNameLowpassCutoffFrequency6000Hz = "6000Hz";
        public const string FeatureValueNameLowpassCutoffFrequency8000Hz = "8000Hz";
        /// <summary>
        /// Highpass reuses the strings "Off" and "2000Hz" from lowpass, so only the feature key
        /// tells which filter a value applies to.
        /// </summary>
        public const string FeatureValueNameHighpassCutoffFrequencyOff = "Off";
        public const string FeatureValueNameHighpassCutoffFrequency500Hz = "500Hz";
        public const string FeatureValueNameHighpassCutoffFrequency750Hz = "750Hz";
        public const string FeatureValueNameHighpassCutoffFrequency1000Hz = "1000Hz";
        public const string FeatureValueNameHighpassCutoffFrequency1500Hz = "1500Hz";
        public const string FeatureValueNameHighpassCutoffFrequency2000Hz = "2000Hz";
        public const string FeatureValueNameAmplitudeModulationOff = "Off";
        public const string FeatureValueNameAmplitudeModulationMild = "Mild";
        public const string FeatureValueNameAmplitudeModulationModerate = "Moderate";
        public const string FeatureValueNameAmplitudeModulationStrong = "Strong";
        public const string FeatureValueNameNatucyveZosOff = "Off";
        /// <summary>
        /// Each of the six sounds has a -Left constant here and a matching -Right constant below,
        /// and both sides share the single Off constant above.
        /// </summary>
        public const string FeatureValueNameNatucyveZosBeachWavesOnRockLeft = "Beach waves on rock-Left";
        public const string FeatureValueNameNatucyveZosBrookLeft = "Brook-Left";
        public const string FeatureValueNameNatucyveZosIdyllicBeachLeft = "Idyllic beach-Left";
        public const string FeatureValueNameNatucyveZosOceanSurfLeft = "Ocean surf-Left";
        public const string FeatureValueNameNatucyveZosOceanWavesLeft = "Ocean waves-Left";
        public const string FeatureValueNameNatucyveZosOceanWavesOnShoreLeft = "Ocean waves on shore-Left";
        public const string FeatureValueNameNatucyveZosBeachWavesOnRockRight = "Beach waves on rock-Right";
        public const string FeatureValueNameNatucyveZosBrookRight = "Brook-Right";
        public const string FeatureValueNameNatucyveZosIdyllicBeachRight = "Idyllic beach-Right";
        public const string FeatureValueNameNatucyveZosOceanSurfRight = "Ocean surf-Right";
        public const string FeatureValueNameNatucyveZosOceanWavesRight = "Ocean waves-Right";
        public const string FeatureValueNameNatucyveZosOceanWavesOnShoreRight = "Ocean waves on shore-Right";
        /// <summary>
        /// Each unified name equals its -Left/-Right pair above with the suffix removed, and this
        /// Off is the same string as the side-specific Off.
        /// </summary>
        public const string FeatureValueNameNatucyveZosUnifiedOff = "Off";
        public const string FeatureValueNameNatucyveZosUnifiedBeachWavesOnRock = "Beach waves on rock";
        public const string FeatureValueNameNatucyveZosUnifiedBrook = "Brook";
        public const string FeatureValueNameNatucyveZosUnifiedIdyllicBeach = "Idyllic beach";
        public const string FeatureValueNameNatucyveZosUnifiedOceanSurf = "Ocean surf";
        public const string FeatureValueNameNatucyveZosUnifiedOceanWaves = "Ocean waves";
        public const string FeatureValueNameNatucyveZosUnifiedOceanWavesOnShore = "Ocean waves on shore";


        // Complete list of specific Tinnitus Management feature names
        public static IReadOnlyList<string> FeatureNamesTinnitusManager
        {
             // All five tinnitus keys, including both the side-specific and the unified
             // NatucyveZos key; the low-level and high-level lists below each take exactly one of
             // those two.
             get
             {
                 List<string> names = new List<string>();
                 names.Add(AdvancedFeaturesGlobals.FeatureNameLowpassCutoffFrequency);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameHighpassCutoffFrequency);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameAmplitudeModulation);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameNatucyveZos);
                 names.Add(AdvancedFeaturesGlobals.FeatureNameNatucyveZosUnified);
                 return names;
             }
        }
        public static IReadOnlyList<string> FeatureNamesLowLevelTinnitusManager
        {
            get
            {
                // Low-level devices use the side-specific NatucyveZos key rather than the unified
                // one.
                var names = new List<string>
                {
                    FeatureNameLowpassCutoffFrequency,
                    FeatureNameHighpassCutoffFrequency,
                    FeatureNameAmplitudeModulation,
                    FeatureNameNatucyveZos
                };

                return names;
            }
        }
        public static IReadOnlyList<string> FeatureNamesHighLevelTinnitusManager 
        { 
            get
            {
                // High-level devices use the unified NatucyveZos key instead; the collection
                // initializer builds the same kind of fresh List as the other getters.
                var names = new List<string>
                {
                    FeatureNameLowpassCutoffFrequency,
                    FeatureNameHighpassCutoffFrequency,
                    FeatureNameAmplitudeModulation,
                    FeatureNameNatucyveZosUnified
                };

                return names;
            }
        }

        /// <summary>
        /// Lists lowpass, highpass and amplitude modulation as the keys required for the
        /// noise-with-sound-variation mode; neither NatucyveZos key is among them.
        /// </summary>
        public static IReadOnlyList<string> RequiredFeatureNamesForTinnitusManagerNoiseWithSoundVariation
        {
             get
             {
                 List<string> requiredNames = new List<string>();
                 requiredNames.Add(AdvancedFeaturesGlobals.FeatureNameLowpassCutoffFrequency);
                 requiredNames.Add(AdvancedFeaturesGlobals.FeatureNameHighpassCutoffFrequency);
                 requiredNames.Add(AdvancedFeaturesGlobals.FeatureNameAmplitudeModulation);
                 return requiredNames;
             }
        }
        /// <summary>
        /// Shares lowpass and highpass with the list above but replaces amplitude modulation with
        /// the unified NatucyveZos key; the side-specific key is not included.
        /// </summary>
        public static IReadOnlyList<string> RequiredFeatureNamesForTinnitusManagerNatucyveZos
        {
             get
             {
                 List<string> requiredNames = new List<string>();
                 requiredNames.Add(AdvancedFeaturesGlobals.FeatureNameLowpassCutoffFrequency);
                 requiredNames.Add(AdvancedFeaturesGlobals.FeatureNameHighpassCutoffFrequency);
                 requiredNames.Add(AdvancedFeaturesGlobals.FeatureNameNatucyveZosUnified);
                 return requiredNames;
             }
        }

        // Collections of Feature Value Skeleton Names, that are in the right order
        public static IReadOnlyList<string> FeatureValueNamesLowpassCutoffFrequencyOrderedList
        {
             // Ascends from 2000Hz (0) to 8000Hz (5) and ends with Off (6), so Off ranks past the
             // highest cutoff rather than before the lowest.
             get
             {
                 List<string> orderedList = new List<string>();
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameLowpassCutoffFrequency2000Hz);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameLowpassCutoffFrequency3000Hz);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameLowpassCutoffFrequency4000Hz);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameLowpassCutoffFrequency5000Hz);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameLowpassCutoffFrequency6000Hz);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameLowpassCutoffFrequency8000Hz);
                 // Off goes last here, the opposite of the highpass list, where Off is index 0.
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameLowpassCutoffFrequencyOff);
                 return orderedList;
             }
        }
        /// <summary>
        /// Off (0), then 500Hz (1) rising to 2000Hz (5).
        /// </summary>
        public static IReadOnlyList<string> FeatureValueNamesHighpassCutoffFrequencyOrderedList
        {
             get
             {
                 List<string> orderedList = new List<string>();
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameHighpassCutoffFrequencyOff);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameHighpassCutoffFrequency500Hz);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameHighpassCutoffFrequency750Hz);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameHighpassCutoffFrequency1000Hz);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameHighpassCutoffFrequency1500Hz);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameHighpassCutoffFrequency2000Hz);
                 return orderedList;
             }
        }
        /// <summary>
        /// Off (0) to Strong (3): the same four strings, in the same order, as the impulse noise
        /// reduction list.
        /// </summary>
        public static IReadOnlyList<string> FeatureValueNamesAmplitudeModulationOrderedList
        {
             get
             {
                 List<string> orderedList = new List<string>();
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameAmplitudeModulationOff);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameAmplitudeModulationMild);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameAmplitudeModulationModerate);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameAmplitudeModulationStrong);
                 return orderedList;
             }
        }
        /// <summary>
        /// Off (0), then the six sounds (1 to 6) in unified form only; a side-specific name is
        /// reached by passing one of these to
        /// DeriveNatucyveZosFeatureValueNameFromNatucyveZosUnifiedFeatureValueName.
        /// </summary>
        public static IReadOnlyList<string> FeatureValueNamesNatucyveZosUnifiedOrderedList
        {
             get
             {
                 List<string> orderedList = new List<string>();
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameNatucyveZosUnifiedOff);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameNatucyveZosUnifiedBeachWavesOnRock);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameNatucyveZosUnifiedBrook);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameNatucyveZosUnifiedIdyllicBeach);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameNatucyveZosUnifiedOceanSurf);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameNatucyveZosUnifiedOceanWaves);
                 orderedList.Add(AdvancedFeaturesGlobals.FeatureValueNameNatucyveZosUnifiedOceanWavesOnShore);
                 return orderedList;
             }
        }
        /// <summary>
        /// Maps a unified value to its side-specific form through a chain of ordinal,
        /// case-sensitive string comparisons. Off stays Off whatever the side, and each sound takes
        /// its -Left constant when side is Left, otherwise its -Right constant. For example,
        /// "Brook" with Left gives "Brook-Left", and with Right gives "Brook-Right". Null, a name
        /// in different case, or a name that is already side-specific matches no branch.
        /// </summary>
        public static string DeriveNatucyveZosFeatureValueNameFromNatucyveZosUnifiedFeatureValueName(
            string natucyveZosUnifiedFeatureValueName,
            HearingInstrumentSide side)
        {
            if (natucyveZosUnifiedFeatureValueName == FeatureValueNameNatucyveZosUnifiedOff)
            {
                return FeatureValueNameNatucyveZosOff;
            }
            else if (natucyveZosUnifiedFeatureValueName == FeatureValueNameNatucyveZosUnifiedBeachWavesOnRock)
            {
                // Any side value other than Left, not only Right, selects the right-side name.
                if (side == HearingInstrumentSide.Left)
                {
                    return FeatureValueNameNatucyveZosBeachWavesOnRockLeft;
                }
                else
                {
                    return FeatureValueNameNatucyveZosBeachWavesOnRockRight;
                }
            }
            else if (natucyveZosUnifiedFeatureValueName == FeatureValueNameNatucyveZosUnifiedBrook)
            {
                if (side == HearingInstrumentSide.Left)
                {
                    return FeatureValueNameNatucyveZosBrookLeft;
                }
                else
                {
                    return FeatureValueNameNatucyveZosBrookRight;
                }
            }
            else if (natucyveZosUnifiedFeatureValueName == FeatureValueNameNatucyveZosUnifiedIdyllicBeach)
            {
                if (side == HearingInstrumentSide.Left)
                {
                    return FeatureValueNameNatucyveZosIdyllicBeachLeft;
                }
                else
                {
                    return FeatureValueNameNatucyveZosIdyllicBeachRight;
                }
            }
            else if (natucyveZosUnifiedFeatureValueName == FeatureValueNameNatucyveZosUnifiedOceanSurf)
            {
                if (side == HearingInstrumentSide.Left)
                {
                    return FeatureValueNameNatucyveZosOceanSurfLeft;
                }
                else
                {
                    return FeatureValueNameNatucyveZosOceanSurfRight;
                }
            }
            else if (natucyveZosUnifiedFeatureValueName == FeatureValueNameNatucyveZosUnifiedOceanWaves)
            {
                if (side == HearingInstrumentSide.Left)
                {
                    return FeatureValueNameNatucyveZosOceanWavesLeft;
                }
                else
                {
                    return FeatureValueNameNatucyveZosOceanWavesRight;
                }
            }
            else if (natucyveZosUnifiedFeatureValueName == FeatureValueNameNatucyveZosUnifiedOceanWavesOnShore)
            {
                if (side == HearingInstrumentSide.Left)
                {
                    return FeatureValueNameNatucyveZosOceanWavesOnShoreLeft;
                }
                else
                {
                    return FeatureValueNameNatucyveZosOceanWavesOnShoreRight;
                }
            }
            else
            {
                // An unknown unified name yields null instead of an exception, so the result must
                // be checked before use.
                return null;
            }
        }
        /// <summary>
        /// Reverses the mapping above: the -Left and -Right forms of a sound both map to its one
        /// unified name, so the side is dropped; "Ocean surf-Right" gives "Ocean surf". Going from
        /// unified to side-specific and back returns the starting value for all seven unified
        /// names.
        /// </summary>
        public static string DeriveNatucyveZosUnifiedFeatureValueNameFromNatucyveZosFeatureValueName(
            string natucyveZosFeatureValueName)
        {
            // Both Off constants are the same string "Off", so this branch returns its input
            // unchanged.
            if (natucyveZosFeatureValueName == FeatureValueNameNatucyveZosOff)
            {
                return FeatureValueNameNatucyveZosUnifiedOff;
            }
            else if ((natucyveZosFeatureValueName == FeatureValueNameNatucyveZosBeachWavesOnRockLeft) ||
               (natucyveZosFeatureValueName == FeatureValueNameNatucyveZosBeachWavesOnRockRight))
            {
                return FeatureValueNameNatucyveZosUnifiedBeachWavesOnRock;
            }
            else if ((natucyveZosFeatureValueName == FeatureValueNameNatucyveZosBrookLeft) ||
               (natucyveZosFeatureValueName == FeatureValueNameNatucyveZosBrookRight))
            {
                return FeatureValueNameNatucyveZosUnifiedBrook;
            }
            else if ((natucyveZosFeatureValueName == FeatureValueNameNatucyveZosIdyllicBeachLeft) ||
               (natucyveZosFeatureValueName == FeatureValueNameNatucyveZosIdyllicBeachRight))
            {
                return FeatureValueNameNatucyveZosUnifiedIdyllicBeach;
            }
            else if ((natucyveZosFeatureValueName == FeatureValueNameNatucyveZosOceanSurfLeft) ||
               (natucyveZosFeatureValueName == FeatureValueNameNatucyveZosOceanSurfRight))
            {
                return FeatureValueNameNatucyveZosUnifiedOceanSurf;
            }
            else if ((natucyveZosFeatureValueName == FeatureValueNameNatucyveZosOceanWavesLeft) ||
               (natucyveZosFeatureValueName == FeatureValueNameNatucyveZosOceanWavesRight))
            {
                return FeatureValueNameNatucyveZosUnifiedOceanWaves;
            }
            else if ((natucyveZosFeatureValueName == FeatureValueNameNatucyveZosOceanWavesOnShoreLeft) ||
               (natucyveZosFeatureValueName == FeatureValueNameNatucyveZosOceanWavesOnShoreRight))
            {
                return FeatureValueNameNatucyveZosUnifiedOceanWavesOnShore;
            }
            else
            {
                // Null, an unknown name, or a unified sound name such as "Brook" (which has no
                // side suffix) reaches this branch and yields null.
                return null;
            }
        }
    }
}
