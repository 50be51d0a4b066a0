/*
 * Splits the stored property bytes into one StandardFeaturesBLE per program, and writes them back
 * to the device as one joined block. The layout is chosen by byte length: 32 bytes means four
 * programs of the P5/P6 feature count, and 81 bytes means nine programs of the D1 feature count.
 * Any other length, or no data, yields four default entries. IsP5P6 and IsD1 re-parse Data through
 * GetAllStdFeatures and look only at the first program. SetAllStdFeatures uses IsP5P6 to pick the
 * layout it writes, so a read must have filled Data before a write can match.
 */
using System.Threading.Tasks;
using System.Linq;
using System.Text;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read/write all standard features
    /// </summary>
    public class GNAllStdFeatures : PlatformProperty
    {
        public const int NbOfProgramsWithStdFeaturesP5P6 = 4;
        public const int NbOfProgramsWithStdFeaturesD1 = 9;

        /// <summary>
        /// Labels indexed by program position; the nine entries cover the D1 layout, and the
        /// four-program layout uses only the first four.
        /// </summary>
        private readonly string[] LABELS_FOR_PROGRAMS = new string[] {
            "P1", "P2", "P3", "P4", "--", "AP", "SA", "SB", "SC"};

        public StandardFeaturesBLE[] GetAllStdFeatures()
        {
            // Stays zero unless the length matches a known layout, and zero selects the fallback
            // branch below.
            int nbOfProgramsWithStdFeatures = 0;
            int nbOfStandardFeaturesPerProgram = 0;
            if (Data != null)
            {
                if (Data.Length == 32)
                {
                    nbOfProgramsWithStdFeatures = GNAllStdFeatures.NbOfProgramsWithStdFeaturesP5P6;
                    nbOfStandardFeaturesPerProgram = StandardFeaturesBLE.NbOfStandardFeaturesP5P6;
                }
                else if (Data.Length == 81)
                {
                    nbOfProgramsWithStdFeatures = GNAllStdFeatures.NbOfProgramsWithStdFeaturesD1;
                    nbOfStandardFeaturesPerProgram = StandardFeaturesBLE.NbOfStandardFeaturesD1;
                }
            }
            if (nbOfProgramsWithStdFeatures == 0)
            {
                // Fallback for missing or unrecognised data: four entries built by
                // StandardFeaturesBLE.Default with 8.
                return new StandardFeaturesBLE[] {
                    StandardFeaturesBLE.Default(8),
                    StandardFeaturesBLE.Default(8),
                    StandardFeaturesBLE.Default(8),
                    StandardFeaturesBLE.Default(8) };
            }
            else
            {
                StandardFeaturesBLE[] allStdFeatures = new StandardFeaturesBLE[nbOfProgramsWithStdFeatures];

                for (int programIndex = 0; programIndex < nbOfProgramsWithStdFeatures; programIndex++)
                {
                    // Program k takes the slice that starts at k times the per-program count; with
                    // eight features per program, for example, program 2 gets bytes 16 to 23.
                    allStdFeatures[programIndex] = new StandardFeaturesBLE(
                        Data.Skip(programIndex * nbOfStandardFeaturesPerProgram).Take(nbOfStandardFeaturesPerProgram).ToArray()
                        );
                }
                return allStdFeatures;
            }
        }

        public bool IsP5P6
        {
            // Parses all programs on each access, but only program 0 decides the result.
            get { return this.GetAllStdFeatures()[0].IsP5P6; }
        }


        public bool IsD1
        {
            get { return this.GetAllStdFeatures()[0].IsD1; }
        }

        public override string ToString()
        {
            StandardFeaturesBLE[] all = this.GetAllStdFeatures();

            StringBuilder sb = new StringBuilder();

            // The F9 column is printed only when the first program reports D1.
            sb.Append("    F1 F2 F3 F4 F5 F6 F7 F8" + ((this.IsD1) ? " F9" : "") + "\n");

            for (byte i = 0; i < all.Length; i++)
            {
                // The label is joined into the format string, and only argument {1}, the program's
                // feature text, is printed.
                sb.AppendFormat(LABELS_FOR_PROGRAMS[i] + ": {1}",
                    i + 1, all[i].ToString());
                if (i < all.Length - 1)
                    sb.Append("\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Silently does nothing unless exactly 4 or 9 programs are given, their count matches the
        /// stored layout and every one has a feature array.
        /// </summary>
        public async Task SetAllStdFeatures(StandardFeaturesBLE[] allStdFeatures)
        {
            // Only the two known program counts pass this check; after that, each entry must carry
            // a feature array.
            if (allStdFeatures == null || (allStdFeatures.Length != GNAllStdFeatures.NbOfProgramsWithStdFeaturesP5P6 && allStdFeatures.Length != GNAllStdFeatures.NbOfProgramsWithStdFeaturesD1))
                return;
            for (var i = 0; i < allStdFeatures.Length; i++)
                if (allStdFeatures[i].StandardFeaturesArray == null)
                    return;

            // The layout comes from the stored Data, not from the argument, so a four-program
            // array is dropped when the stored data has the nine-program layout, and the other way
            // round.
            var nbOfProgramsWithStdFeatures = IsP5P6 ? GNAllStdFeatures.NbOfProgramsWithStdFeaturesP5P6 : GNAllStdFeatures.NbOfProgramsWithStdFeaturesD1;
            var nbOfStandardFeaturesPerProgram = IsP5P6 ? StandardFeaturesBLE.NbOfStandardFeaturesP5P6 : StandardFeaturesBLE.NbOfStandardFeaturesD1;
            if (allStdFeatures.Length != nbOfProgramsWithStdFeatures)
                return;

            var allStdFeaturesData = new byte[nbOfProgramsWithStdFeatures * nbOfStandardFeaturesPerProgram];
            // read all the program standard features
            for (byte programIndex = 0; programIndex < nbOfProgramsWithStdFeatures; programIndex++)
            {
                // Copies exactly the per-program count of bytes from each array into its slot at
                // programIndex times that count; a shorter source array makes BlockCopy throw.
                System.Buffer.BlockCopy(allStdFeatures[programIndex].StandardFeaturesArray, 0,
                    allStdFeaturesData, programIndex * nbOfStandardFeaturesPerProgram, nbOfStandardFeaturesPerProgram);
            }

            // The whole block is sent in a single write.
            await Write(allStdFeaturesData);
        }
    }
}
