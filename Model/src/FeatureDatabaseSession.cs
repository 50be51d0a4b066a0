using System;
using System.Collections.Generic;
using System.Linq;
using Persistence;

namespace Model
{
    /// <summary>
    /// Provides methods for feature name and value lookups. Once a query has been performed and until it is cleaned up,
    /// its result is used by each of the lookup methods.
    /// </summary>
    public class FeatureDatabaseSession
    {
        /// <summary>
        /// The feature table selected by the last query for the session
        /// </summary>
        private List<Feature> featureDatabaseQueryResult = null;

        // Cache the table for queries.
        private static readonly List<Feature> P5P6 = new List<Feature>();
        private static readonly List<Feature> D1 = new List<Feature>();

        /// <summary>
        /// Field initializers run in textual order before this body, so both string tables are
        /// filled here even though they are declared further down.
        /// </summary>
        static FeatureDatabaseSession()
        {
            foreach (string current in P5P6Features)
            {
                // Each entry is "name|value|id". For example, "Pnr.Mode|Mild|28" gives the name
                // Pnr.Mode, the value Mild and the command ID 28. A value that contains '|' would
                // shift these fields, and a malformed ID makes int.Parse throw during type
                // initialization.
                string[] features = current.Split('|');
                P5P6.Add(new Feature(features[0], features[1], int.Parse(features[2]), 1));
            }

            foreach (string current in D1Features)
            {
                // The same layout is used here as for the P5/P6 table. D1 IDs run from 0 to 54
                // with no gaps, while P5/P6 IDs start at 4 and skip some numbers.
                string[] features = current.Split('|');
                D1.Add(new Feature(features[0], features[1], int.Parse(features[2]), 1));
            }
        }

        /// <summary>
        /// Performs a query for the appropriate name strings using the selected platform
        /// </summary>
        /// <param name="platform">Platform to use</param>
        /// <param name="unifiedEnvironmentIdsParam">List of unified environment IDs for which to query; nothing is found when it is null or empty</param>
        public int PerformQueryForPlatform(ProductInformationPlatform platform, List<uint> unifiedEnvironmentIdsParam)
        {
            // The result is replaced by an empty list before the early return. After a query with
            // no IDs, the lookups therefore find nothing instead of throwing
            // InvalidOperationException.
            this.featureDatabaseQueryResult = new List<Feature>();

            // Only whether the list is null or empty matters here. The IDs themselves do not
            // narrow the table.
            if (null == unifiedEnvironmentIdsParam || 0 == unifiedEnvironmentIdsParam.Count) return 0;

            // Look up in table instead of database.
            if (platform == ProductInformationPlatform.Dooku1)
                featureDatabaseQueryResult = D1;
            else
                featureDatabaseQueryResult = P5P6;

            // The count is 55 for Dooku1 and 50 for every other platform, because each table is
            // returned whole.
            return featureDatabaseQueryResult.Count;
        }

        /// <summary>
        /// Gets name of the feature for the given command ID
        /// </summary>
        /// <param name="platform">Platform to use</param>
        /// <param name="commandId">Command ID</param>
        /// <param name="unifiedEnvironmentIdParam">Environment ID</param>
        /// <returns>Name of the feature</returns>
        public string GetFeatureNameForFeatureValueCommandId(ProductInformationPlatform platform, byte commandId, uint unifiedEnvironmentIdParam)
        {
            // This value is derived from the platform and environment ID. The table scan below is
            // keyed only by commandId.
            uint programEnvironmentId;
            if (platform == ProductInformationPlatform.Dooku1)
                programEnvironmentId = FeatureDatabaseUtility.ConvertProgramEnvironmentIdFromUnifiedToD1(unifiedEnvironmentIdParam);
            else
                programEnvironmentId = FeatureDatabaseUtility.ConvertProgramEnvironmentIdFromUnifiedToP5CyveZo(unifiedEnvironmentIdParam);

            // A query must have run since the last cleanup, or this method throws.
            if (null == featureDatabaseQueryResult)
                throw new InvalidOperationException();

            // The first entry with a matching ID wins. IDs are unique within each table, so at
            // most one entry can match.
            foreach (Feature f in featureDatabaseQueryResult)
            {
                // The same command ID names different features on the two platforms. For example,
                // ID 28 is Pnr.Mode on P5/P6 but Tsg.HighpassCutoffFrequency on D1.
                if (f.id == commandId)
                    return f.name;
            }

            // Null means either that the ID is not in the selected table or that the last query
            // found nothing.
            return null;
        }

        /// <summary>
        /// Get all FeatureValueDescriptors that match the platform and feature name
        /// </summary>
        /// <param name="platform">Platform to use</param>
        /// <param name="featureName">Name of the feature</param>
        /// <param name="unifiedEnvironmentIdParam">Environment ID</param>
        /// <returns>List of FeatureValueDescriptors</returns>
        public List<FeatureValueDescriptor> GetFeatureValueDescriptorsForFeature(ProductInformationPlatform platform, string featureName, uint unifiedEnvironmentIdParam)
        {
            // An unknown feature name gives an empty list, not null.
            List<FeatureValueDescriptor> result = new List<FeatureValueDescriptor>();

            // The entries are kept in table order, so the values come back in the order they are
            // listed above.
            foreach (Feature f in featureDatabaseQueryResult)
            {
                // The name match is an exact, case-sensitive string comparison.
                if (f.name == featureName)
                    result.Add(new FeatureValueDescriptor(f.value, (byte)f.id));
            }

            return result;
        }

        /// <summary>
        /// Gets the feature value command ID for the given feature
        /// </summary>
        /// <param name="platform">Currently active platform</param>
        /// <param name="featureName">Name of feature from which to deduce its corresponding feature value command ID</param>
        /// <param name="featureValueName">Name of the feature value</param>
        /// <param name="unifiedEnvironmentIdParam">Unified environment ID</param>
        public byte GetFeatureValueCommandIdForFeatureName(ProductInformationPlatform platform, string featureName, string featureValueName, uint unifiedEnvironmentIdParam)
        {
            // A query must have run since the last cleanup, or this method throws.
            if (null == featureDatabaseQueryResult)
                throw new InvalidOperationException();

            foreach (Feature f in featureDatabaseQueryResult)
            {
                // Both the feature name and the value name must match exactly. Value names such as
                // "Off" appear under many features, so the value alone is not enough.
                if (f.name == featureName && f.value == featureValueName)
                    return (byte)f.id;

            }

            // 0xFF means no match. No table ID reaches 255, so this value cannot be mistaken for a
            // real command ID.
            return 0xFF;
        }

        /// <summary>
        /// Cleans up the query result collection by destroying it
        /// </summary>
        public void CleanupQueryResult()
        {
            // Calling cleanup twice, or before any query, throws.
            if (null == featureDatabaseQueryResult)
                throw new InvalidOperationException();

            // Only the session's reference is dropped. The shared static table stays intact for
            // later queries.
            featureDatabaseQueryResult = null;
        }

        #region Helper Methods

        #region FeaturesTable

        // P5 / P6 table.
        static readonly string[] P5P6Features = {
            "Directionality.BandsplitLevel|High|4",
            "Directionality.BandsplitLevel|Medium|5",
            "Directionality.BandsplitLevel|Mild|6",
            "Directionality.BandsplitLevel|Low|7",
            "Directionality.BeamwidthLevel|ABWA Narrow|12",
            "Directionality.BeamwidthLevel|ABWA Medium|13",
            "Directionality.BeamwidthLevel|ABWA Wide|14",
            "Directionality.BeamwidthLevel|ABWA Dynamic|15",
            "Pnr.Mode|Disable|24",
            "Pnr.Mode|Off - PerEnvironment|25",
            "Pnr.Mode|Off|26",
            "Pnr.Mode|Very Mild|27",
            "Pnr.Mode|Mild|28",
            "Pnr.Mode|Moderate|29",
            "Pnr.Mode|Medium|30",
            "Pnr.Mode|Strong|31",
            "Pnr.Mode|Very Strong|32",
            "Tsg.AmplitudeModulationAttenuation|Off|33",
            "Tsg.AmplitudeModulationAttenuation|Mild|34",
            "Tsg.AmplitudeModulationAttenuation|Moderate|35",
            "Tsg.AmplitudeModulationAttenuation|Strong|36",
            "Tsg.HighpassCutoffFrequency|Off|40",
            "Tsg.HighpassCutoffFrequency|500Hz|41",
            "Tsg.HighpassCutoffFrequency|750Hz|42",
            "Tsg.HighpassCutoffFrequency|1000Hz|43",
            "Tsg.HighpassCutoffFrequency|1500Hz|44",
            "Tsg.HighpassCutoffFrequency|2000Hz|45",
            "Tsg.LowpassCutoffFrequency|Off|46",
            "Tsg.LowpassCutoffFrequency|2000Hz|47",
            "Tsg.LowpassCutoffFrequency|3000Hz|48",
            "Tsg.LowpassCutoffFrequency|4000Hz|49",
            "Tsg.LowpassCutoffFrequency|5000Hz|50",
            "Tsg.LowpassCutoffFrequency|6000Hz|51",
            "Tsg.NaturalSound|Off|52",
            "Tsg.NaturalSound|Beach waves on rock-Left|53",
            "Tsg.NaturalSound|Brook-Left|54",
            "Tsg.NaturalSound|Idyllic beach-Left|55",
            "Tsg.NaturalSound|Ocean surf-Left|56",
            "Tsg.NaturalSound|Ocean waves-Left|57",
            "Tsg.NaturalSound|Ocean waves on shore-Left|58",
            "Tsg.NaturalSound|Beach waves on rock-Right|59",
            "Tsg.NaturalSound|Brook-Right|60",
            "Tsg.NaturalSound|Idyllic beach-Right|61",
            "Tsg.NaturalSound|Ocean surf-Right|62",
            "Tsg.NaturalSound|Ocean waves-Right|63",
            "Tsg.NaturalSound|Ocean waves on shore-Right|64",
            "WindNoiseReduction|Off|65",
            "WindNoiseReduction|Mild|66",
            "WindNoiseReduction|Medium|67",
            "WindNoiseReduction|Strong|68"
        };

        // D1 table.
        static readonly string[] D1Features = {
            "Directionality.BandsplitLevel|High|0",
            "Directionality.BandsplitLevel|Medium|1",
            "Directionality.BandsplitLevel|Mild|2",
            "Directionality.BandsplitLevel|Low|3",
            "Directionality.BeamwidthLevel|ABWA Narrow|4",
            "Directionality.BeamwidthLevel|ABWA Medium|5",
            "Directionality.BeamwidthLevel|ABWA Wide|6",
            "Directionality.BeamwidthLevel|ABWA Dynamic|7",
            "ImpulseNoiseReductionModeRecipe|Off|8",
            "ImpulseNoiseReductionModeRecipe|Mild|9",
            "ImpulseNoiseReductionModeRecipe|Moderate|10",
            "ImpulseNoiseReductionModeRecipe|Strong|11",
            "Pnr.Mode|Off|12",
            "Pnr.Mode|Very Mild|13",
            "Pnr.Mode|Mild|14",
            "Pnr.Mode|Moderate|15",
            "Pnr.Mode|Medium|16",
            "Pnr.Mode|Strong|17",
            "Pnr.Mode|Very Strong|18",
            "Pnr.Mode|Disable|19",
            "Pnr.Mode|PerEnvironment|20",
            "Tsg.AmplitudeModulationAttenuation|Off|21",
            "Tsg.AmplitudeModulationAttenuation|Mild|22",
            "Tsg.AmplitudeModulationAttenuation|Moderate|23",
            "Tsg.AmplitudeModulationAttenuation|Strong|24",
            "Tsg.HighpassCutoffFrequency|Off|25",
            "Tsg.HighpassCutoffFrequency|500Hz|26",
            "Tsg.HighpassCutoffFrequency|750Hz|27",
            "Tsg.HighpassCutoffFrequency|1000Hz|28",
            "Tsg.HighpassCutoffFrequency|1500Hz|29",
            "Tsg.HighpassCutoffFrequency|2000Hz|30",
            "Tsg.LowpassCutoffFrequency|Off|31",
            "Tsg.LowpassCutoffFrequency|2000Hz|32",
            "Tsg.LowpassCutoffFrequency|3000Hz|33",
            "Tsg.LowpassCutoffFrequency|4000Hz|34",
            "Tsg.LowpassCutoffFrequency|5000Hz|35",
            "Tsg.LowpassCutoffFrequency|6000Hz|36",
            "Tsg.LowpassCutoffFrequency|8000Hz|37",
            "Tsg.NaturalSound|Off|38",
            "Tsg.NaturalSound|Beach waves on rock-Left|39",
            "Tsg.NaturalSound|Brook-Left|40",
            "Tsg.NaturalSound|Idyllic beach-Left|41",
            "Tsg.NaturalSound|Ocean surf-Left|42",
            "Tsg.NaturalSound|Ocean waves-Left|43",
            "Tsg.NaturalSound|Ocean waves on shore-Left|44",
            "Tsg.NaturalSound|Beach waves on rock-Right|45",
            "Tsg.NaturalSound|Brook-Right|46",
            "Tsg.NaturalSound|Idyllic beach-Right|47",
            "Tsg.NaturalSound|Ocean surf-Right|48",
            "Tsg.NaturalSound|Ocean waves-Right|49",
            "Tsg.NaturalSound|Ocean waves on shore-Right|50",
            "WindNoiseReduction|Off|51",
            "WindNoiseReduction|Mild|52",
            "WindNoiseReduction|Medium|53",
            "WindNoiseReduction|Strong|54"
        };
        #endregion

        #endregion
    }
}
