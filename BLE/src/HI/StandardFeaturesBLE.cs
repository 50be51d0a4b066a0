using System;
using System.Linq;
using System.Text;

namespace BLE.HI
{
    /// <summary>
    /// BLE standard features
    /// </summary>
    public struct StandardFeaturesBLE
    {
        /// <summary>
        /// Number of BLE standard features for P5 and P6
        /// </summary>
        public const int NbOfStandardFeaturesP5P6 = 8;

        /// <summary>
        /// Number of BLE standard features for D1
        /// </summary>
        public const int NbOfStandardFeaturesD1 = 9;

        /// <summary>
        /// Standard feature is disabled
        /// </summary>
        public const byte StandardFeatureDisabled = 0xff;

        /// <summary>
        /// Array of standard feature values
        /// </summary>
        public byte[] StandardFeaturesArray { get; }

        /// <summary>
        /// Number of BLE standard features
        /// </summary>
        public byte NbOfStandardFeatures { get { return (byte)(StandardFeaturesArray == null ? 0 : StandardFeaturesArray.Length); } }

        /// <summary>
        /// Gets whether the standard features indicate a P5 or P6 device
        /// </summary>
        public bool IsP5P6 { get { return NbOfStandardFeatures == NbOfStandardFeaturesP5P6; } }

        /// <summary>
        /// Gets whether the standard features indicate a D1 device
        /// </summary>
        public bool IsD1 { get { return NbOfStandardFeatures == NbOfStandardFeaturesD1; } }

        /// <summary>
        /// Create a set of standard features for gain based devices
        /// </summary>
        /// <param name="standardFeaturesArray">Array of standard feature values</param>
        public StandardFeaturesBLE(byte[] standardFeaturesArray)
        {
            // Only the two known lengths, 8 or 9, are accepted, so IsP5P6 and IsD1 are exclusive
            // for constructed values.
            if ((standardFeaturesArray == null) ||
                ((standardFeaturesArray.Length != NbOfStandardFeaturesP5P6) &&
                (standardFeaturesArray.Length != NbOfStandardFeaturesD1)))
                throw new ArgumentException("Number of standard features must be either " + NbOfStandardFeaturesP5P6 + " or " + NbOfStandardFeaturesD1);
            StandardFeaturesArray = standardFeaturesArray;
        }

        /// <summary>
        /// Create default standard features
        /// </summary>
        /// <param name="nbOfStandardFeatures">Number of standard features</param>
        /// <returns>Standard features set to default values</returns>
        public static StandardFeaturesBLE Default(byte nbOfStandardFeatures)
        {
            if ((nbOfStandardFeatures != NbOfStandardFeaturesP5P6) &&
                (nbOfStandardFeatures != NbOfStandardFeaturesD1))
                throw new ArgumentException("Number of standard features must be either " + NbOfStandardFeaturesP5P6 + " or " + NbOfStandardFeaturesD1);
            // Every feature starts as 0xff, which means disabled.
            byte[] standardFeaturesArray = new byte[nbOfStandardFeatures];
            for (int feature = 0; feature < nbOfStandardFeatures; feature++) standardFeaturesArray[feature] = StandardFeatureDisabled;
            return new StandardFeaturesBLE(standardFeaturesArray);
        }

        /// <summary>
        /// Gets and sets a standard feature
        /// </summary>
        /// <param name="index">Index of standard feature</param>
        public byte this[int index]
        {
            // A default struct has a null array, and out-of-range indexes read as disabled instead
            // of throwing; negative indexes still throw.
            get
            {
                return (StandardFeaturesArray != null) && (index < NbOfStandardFeatures) ?
                    StandardFeaturesArray[index] :
                    StandardFeatureDisabled;
            }
            // Writes to a null array or past the end are silently ignored. The array is shared
            // with the caller, not copied.
            set
            {
                if ((StandardFeaturesArray != null) && (index < NbOfStandardFeatures))
                {
                    StandardFeaturesArray[index] = value;
                }
            }
        }

        /// <summary>
        /// ToString method - convert standard features to readable string
        /// </summary>
        /// <returns>Standard features as string</returns>
        public override string ToString()
        {
            if (StandardFeaturesArray != null)
            {
                StringBuilder sb = new StringBuilder();
                for (byte index = 0; index < NbOfStandardFeatures; index++)
                {
                    byte standardFeature = StandardFeaturesArray[index];
                    if (standardFeature != StandardFeatureDisabled)
                        sb.AppendFormat("{0}", standardFeature.ToString("X2"));
                    else
                        sb.Append("--");
                    // Example output for 8 values: "01 -- -- 05 -- -- -- --".
                    if (index < NbOfStandardFeatures - 1)
                        sb.Append(" ");
                }
                return sb.ToString();
            }
            else
            {
                return "N/A";
            }
        }

        /// <summary>
        /// Implements if StandardFeatures are equal
        /// </summary>
        /// <param name="other">StandardFeatures to compare with</param>
        /// <returns>Returns true of StandardFeaturesBLE are equal</returns>
        public bool Equals(StandardFeaturesBLE other)
        {
            // Equality compares array contents, not references; two default structs are equal.
            return this == other;
        }

        /// <summary>
        /// Implements if StandardFeatures are equal
        /// </summary>
        /// <param name="obj">StandardFeatures to compare with</param>
        /// <returns>Returns true of StandardFeaturesBLE are equal</returns>
        public override bool Equals(object obj)
        {
            return (obj is StandardFeaturesBLE) && (this == (StandardFeaturesBLE)obj);
        }

        /// <summary>
        /// Implements if the two instances of StandardFeatures is equal
        /// </summary>
        /// <param name="x">StandardFeatures on left side of ==</param>
        /// <param name="y">StandardFeatures on right side of ==</param>
        /// <returns>Returns true if the two instances of StandardFeatures are equals</returns>
        public static bool operator ==(StandardFeaturesBLE x, StandardFeaturesBLE y)
        {
            if ((x.StandardFeaturesArray == null) && (y.StandardFeaturesArray == null)) return true;
            if ((x.StandardFeaturesArray != null) && (y.StandardFeaturesArray != null))
            {
                return x.StandardFeaturesArray.SequenceEqual(y.StandardFeaturesArray);
            }
            return false;
        }

        /// <summary>
        /// Implements if the two instances of StandardFeatures are not equal
        /// </summary>
        /// <param name="x">StandardFeatures on left side of !=</param>
        /// <param name="y">StandardFeatures on right side of !=</param>
        /// <returns>Returns true if the two instances of StandardFeatures are not equal</returns>
        public static bool operator !=(StandardFeaturesBLE x, StandardFeaturesBLE y)
        {
            return !(x == y);
        }

        /// <summary>
        /// Gets the hashcode of the instance
        /// </summary>
        /// <returns>Returns the hashcode of the instance</returns>
        public override int GetHashCode()
        {
            // Each byte is weighted by 2^index, so equal contents always give equal hashes,
            // consistent with ==.
            int hashCode = 0;
            if (StandardFeaturesArray != null)
            {
                for (int index = 0; index < NbOfStandardFeatures; index++)
                {
                    hashCode += StandardFeaturesArray[index] * (1 << index);
                }
            }
            return hashCode;
        }
    }
}
