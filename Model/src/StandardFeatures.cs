/*
 * Wraps a StandardFeaturesBLE holding one command id byte per standard feature slot, eight or nine
 * of them, where 0xFF marks a disabled slot. Json.NET serialises only the private Features list,
 * which copies the bytes out and rebuilds the wrapper on read. The public API offers indexed
 * access, search by command id, cloning, a sanity check and equality delegated to the wrapped
 * object.
 */
using BLE.HI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Model
{
    public class StandardFeatures
    {
        /// <summary>
        /// The two accepted slot counts; Default and SanityCheck reject any other.
        /// </summary>
        public const int NbOfStandardFeaturesP5P6 = 8;
        public const int NbOfStandardFeaturesD1 = 9;

        // From the HA BLE interface spec
        public const byte StandardFeatureDisabled = 0xFF;

        // JSON serialization has problems with arrays, but can handle Lists...
        [JsonProperty("Features")]
        private List<byte> StandardFeaturesList
        {
            get
            {
                // Copies the bytes into a new list on each serialisation; the setter replaces the
                // wrapper with one built from the list's array.
                return new List<byte>(standardFeaturesBLE.StandardFeaturesArray);
            }
            set
            {
                standardFeaturesBLE = new StandardFeaturesBLE(value.ToArray());
            }
        }

        [JsonIgnore]
        private StandardFeaturesBLE standardFeaturesBLE;

        [JsonIgnore]
        public StandardFeaturesBLE StandardFeaturesBLE // use this when sending data to the BLE stack
        {
            // Hands out a newly constructed wrapper over the held array instead of the field
            // itself.
            get { return new StandardFeaturesBLE(standardFeaturesBLE.StandardFeaturesArray);              }
        }


        [JsonIgnore]
        public byte NbOfStandardFeatures
        {
            get
            {
                return standardFeaturesBLE.NbOfStandardFeatures;
            }
        }

        /// <summary>
        /// Type checks compare only the slot count: 8 means P5P6, 9 means D1.
        /// </summary>
        [JsonIgnore]
        public bool IsP5P6 { get { return NbOfStandardFeatures == StandardFeatures.NbOfStandardFeaturesP5P6; } }




        [JsonIgnore]
        public bool IsD1 { get { return NbOfStandardFeatures == StandardFeatures.NbOfStandardFeaturesD1; } }

        internal StandardFeatures(byte nbOfStandardFeatures)
        {
            this.standardFeaturesBLE = StandardFeaturesBLE.Default(nbOfStandardFeatures);
        }

        /// <summary>
        /// Leaves the wrapper null; Json.NET fills it afterwards through the private Features
        /// setter.
        /// </summary>
        [JsonConstructor]
        public StandardFeatures(int dummy)
        {
        }

        public StandardFeatures(StandardFeaturesBLE standardFeaturesBLEParam)
        {
            byte nbOfStandardFeatures = standardFeaturesBLEParam.NbOfStandardFeatures;
            // Starts from a default wrapper of the same size and copies that many bytes from the
            // source array into it; for byte arrays the BlockCopy count equals the element count.
            this.standardFeaturesBLE = StandardFeaturesBLE.Default(nbOfStandardFeatures);
            Buffer.BlockCopy(standardFeaturesBLEParam.StandardFeaturesArray, 0, this.standardFeaturesBLE.StandardFeaturesArray, 0, nbOfStandardFeatures);
        }

		public static StandardFeatures Default(byte nbOfStandardFeatures)
        {
            // Example: 8 or 9 pass, while 7 throws ArgumentException.
            if (nbOfStandardFeatures != NbOfStandardFeaturesP5P6 && nbOfStandardFeatures != NbOfStandardFeaturesD1)
                throw new ArgumentException("Number of standard features must be either 8 or 9");

            return new StandardFeatures(nbOfStandardFeatures);
        }

        public StandardFeatures Clone()
        {
            // Goes through the copying constructor, so the clone is filled from this instance's
            // bytes rather than reusing its wrapper.
            return new StandardFeatures(this.standardFeaturesBLE);
        }

        /// <summary>
        /// Used in Data Migration checks
        /// </summary>
        /// <returns></returns>
        public bool SanityCheck()
        {
            // Fails for a missing array or a slot count other than 8 or 9.
            if (standardFeaturesBLE.StandardFeaturesArray == null)
					return false;
            if (NbOfStandardFeatures != NbOfStandardFeaturesP5P6 && NbOfStandardFeatures != NbOfStandardFeaturesD1)
					return false;
            return true;
        }

        public byte this[int index]
        {
            get
            {
                return this.standardFeaturesBLE[index];
            }

            set
            {
                this.standardFeaturesBLE[index] = value;
            }
        }

        public override string ToString()
        {
            StringBuilder description = new StringBuilder();
            description.Append("(");
            // Example: 8 slots holding 0x1A then seven 0xFF give (0x1A ---- ---- ---- ---- ----
            // ---- ----); enabled ids print as two hex digits, disabled ones as four dashes,
            // separated by single spaces.
            for (byte i = 0; i < NbOfStandardFeatures; ++i)
            {
                byte commandId = this.standardFeaturesBLE[i];
                if (commandId != StandardFeatures.StandardFeatureDisabled)
                {
                    description.Append(String.Format("0x{0}", commandId.ToString("X2")));
                }
                else
                {
                    description.Append("----");
                }

                if (i < NbOfStandardFeatures - 1)
                {
                    description.Append(" ");
                }
            }
            description.Append(")");
            return description.ToString();
        }

        /// <summary>
        /// Find the index of the first occurrence of a standard feature command set so far
        /// </summary>
        /// <param name="commandId">The command to search for</param>
        /// <returns>index >= 0 on succes, else index = -1</returns>
        public int FindIndexOfFeatureWithCommandId(byte commandId)
        {
            int standardFeatureWithCommandIdIndex = -1;
            // Linear scan that stops at the first match and returns -1 when no slot holds the id.
            for (int i = 0; i < NbOfStandardFeatures; ++i)
            {
                if (this.standardFeaturesBLE[i] == commandId) {
                    standardFeatureWithCommandIdIndex = i;
                    break;
                }
            }

            return standardFeatureWithCommandIdIndex;
        }

        /// <summary>
        /// Find the index of the first disabled standard feature
        /// </summary>
        /// <returns>index >= 0 on succes, else index = -1</returns>
        public int FindIndexOfDisabledFeature()
        {
            // Searching for 0xFF gives the first free slot, or -1 when every slot is in use.
            return FindIndexOfFeatureWithCommandId(StandardFeatures.StandardFeatureDisabled);
        }

        #region Property comparison
        public bool Equals(StandardFeatures other)
        {
            if (other == null)
                return false;
            if ((object)this == (object)other)
                return true;

			// Equality is whatever the == operator of StandardFeaturesBLE yields for the two
			// wrappers.
			return this.standardFeaturesBLE == other.standardFeaturesBLE;
       
        }

        public override bool Equals(object obj)
        {
            StandardFeatures standardFeatures = obj as StandardFeatures;
            return standardFeatures != null && Equals(standardFeatures);
        }

        public static bool operator ==(StandardFeatures lhs, StandardFeatures rhs)
        {
            // When either side is null, object.Equals decides: two nulls are equal, one null is
            // not.
            if ((object)lhs == null || (object)rhs == null)
                return object.Equals(lhs, rhs);
            return lhs.Equals(rhs);
        }

        public static bool operator !=(StandardFeatures lhs, StandardFeatures rhs)
        {
            if ((object)lhs == null || (object)rhs == null)
                return !object.Equals(lhs, rhs);
            return !lhs.Equals(rhs);
        }

        public override int GetHashCode()
        {
			// Delegates to the wrapper so the hash follows the same object that Equals compares.
			return this.standardFeaturesBLE.GetHashCode();
        }
        #endregion
    }
}
