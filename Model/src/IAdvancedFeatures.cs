
namespace Model
{
    public delegate void DefaultFeatureValuesChanged();
    public delegate void CurrentFeatureValuesChanged();

    /// <summary>
    /// Handler of Side Panel featues.
    /// </summary>
    public interface IAdvancedFeatures
    {
        /// <summary>
        /// Features are looked up by name, and values by index or name within that feature's
        /// FeatureValues list.
        /// </summary>
        FeatureDescriptor GetFeatureDescriptorForFeatureWithName(string featureName);
        bool AnyEnabledFeatures();
        bool AnyEnabledSoundEnhancerFeatures();
        bool AnyEnabledHighLevelSoundEnhancerFeatures();
        bool TSGEnabled { get; }
        bool AnyEnabledTinnitusManagerFeatures();
        bool RequiredNoiseWithSoundVariationTinnitusManagerFeaturesEnabled();
        bool RequiredNatucyveZosTinnitusManagerFeaturesEnabled();
        bool AnyEnabledHighLevelTinnitusManagerFeatures();
        /// <summary>
        /// The two names are combined into a single index for the speech focus feature.
        /// </summary>
        int DeriveIndexOfSpeechFocusFeatureValue(string beamwidthLevelFeatureValueName, string bandsplitLevelFeatureValueName); //Note none of the names include "directional"
        int DeriveIndexOfNatucyveZosUnifiedFeatureValue(string natucyveZosFeatureValueName);

        event DefaultFeatureValuesChanged DefaultFeatureValuesChanged;

        /// <summary>
        /// Default values are fixed by fitting. DefaultFeatureValuesChanged fires when they are
        /// reloaded.
        /// </summary>
        int GetIndexOfDefaultFeatureValueForFeatureWithName(string featureName);
        string GetDefaultFeatureValueNameForFeatureWithName(string featureName);

        event CurrentFeatureValuesChanged CurrentFeatureValuesChanged;
        int GetIndexOfCurrentFeatureValueForFeatureWithName(string featureName);
        string GetCurrentFeatureValueNameForFeatureWithName(string featureName);
        
        /// <summary>
        /// Sets the current feature value for the @featureName to the value with index @featureValueIndex (index in the FeatureValues list of the corresponding FeatureDescriptor)
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        /// <param name="featureValueIndex">Feature value index.</param>

        void SetCurrentFeatureValueToFeatureValueWithIndex(string featureName, int featureValueIndex, bool playMelody = true);
        /// <summary>
        /// Sets the current feature value of the feature.
        /// </summary>
        /// <param name="featureName">Feature name.</param>
        /// <param name="featureValueName">Feature value name.</param>
        void SetCurrentFeatureValueForFeatureWithName(string featureName, string featureValueName, bool playMelody = true);

        /// <summary>
        /// Changed means that the current value differs from the default.
        /// </summary>
        bool AnyChangedFeatures();
        bool AnyChangedSoundEnhancerFeatures();
        bool AnyChangedTinnitusManagerFeatures();

        /// <summary>
        /// Returns features to their defaults; playMelody controls the audible confirmation.
        /// </summary>
        void ResetAllFeatures(bool playMelody = true);
        void ResetSoundEnhancerFeatures(bool playMelody = true);
        void ResetTinnitusManagerFeatures(bool playMelody = true);
    }
}
