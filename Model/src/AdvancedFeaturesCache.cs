/*
 * Keeps feature descriptors in memory, keyed by feature name, with no expiry. Callers check
 * HasFeatureDescriptor before GetFeatureDescriptor, and Clear empties everything.
 */
using System.Collections.Generic;

namespace Model
{
    public class AdvancedFeaturesCache
    {
        private Dictionary<string, FeatureDescriptor> featureDescriptorCache = new Dictionary<string, FeatureDescriptor>();

        public void Clear()
        {
            featureDescriptorCache.Clear();
            return;
        }

        public bool HasFeatureDescriptor(string featureName)
        {
            return featureDescriptorCache.ContainsKey(featureName);
        }

        public FeatureDescriptor GetFeatureDescriptor(string featureName)
        {
            // A missing name throws InvalidStateException rather than returning null.
            if (!HasFeatureDescriptor(featureName))
                throw new InvalidStateException();

            return featureDescriptorCache[featureName];
        }

        public void SetFeatureDescriptor(string featureName, FeatureDescriptor featureDescriptor)
        {
            // The indexer adds a new entry, or overwrites an existing one with the same name.
            featureDescriptorCache[featureName] = featureDescriptor;
            return;
        }
    }
}
