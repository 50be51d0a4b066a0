/*
 * Keeps a nullable copy of the standard features, refreshed from Data whenever Data holds 8 or 9
 * bytes, and writes new features back. For D1 features, the write is prefixed with the current
 * active program fetched from the platform.
 */
using System;
using System.Threading.Tasks;

namespace BLE.HI
{
    public class GNStdFeatures : PlatformProperty
    {
        private StandardFeaturesBLE? lastKnownValue;

        public StandardFeaturesBLE? GetLastKnownStdFeatures()
        {
            if(Data != null && (Data.Length == 8 || Data.Length == 9))
            {
                lastKnownValue = new StandardFeaturesBLE(Data);
            }
            return lastKnownValue;
        }

        public override string ToString()
        {
            var stdFeatures = GetLastKnownStdFeatures();
            // Checks the field rather than the returned copy. Both hold the same value right after
            // the refresh above.
            if (!lastKnownValue.HasValue)
            {
                return "N/A";
            }
            return "F1 F2 F3 F4 F5 F6 F7 F8" + (lastKnownValue.Value.IsD1 ? " F9" : "") + "\n" + stdFeatures.ToString();
        }

        public async Task SetStdFeatures(StandardFeaturesBLE stdFeatures)
        {
            // Stored before writing. A later GetLastKnownStdFeatures overwrites it from Data
            // whenever Data is 8 or 9 bytes long.
            lastKnownValue = stdFeatures;
            if (stdFeatures.IsD1)
            {
                // The layout is one program byte followed by NbOfStandardFeatures feature bytes,
                // so 8 features give a 9-byte write.
                byte[] data = new byte[stdFeatures.NbOfStandardFeatures + 1];
                GNCurrentActiveProgram activeProgram = await platform.Get<GNCurrentActiveProgram>();
                data[0] = activeProgram.GetCurrentActiveProgram();
                Array.Copy(stdFeatures.StandardFeaturesArray, 0, data, 1, stdFeatures.NbOfStandardFeatures);
                await Write(data);
            }
            else
            {
                await Write(stdFeatures.StandardFeaturesArray);
            }
        }
    }
}
