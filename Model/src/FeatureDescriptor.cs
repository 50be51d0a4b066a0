/*
 * Holds one feature's name, its position among standard features, and its value descriptors, and
 * translates between a value's name, its list index and its byte command ID. Lookups by name or
 * command ID first find an index and then read the other field at that index. An index of -1 means
 * not found and ends as null or 0xFF instead of an exception.
 */
namespace Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Describes a Feature and its possible values. 
    /// </summary>
    public class FeatureDescriptor
    {
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Stored exactly as given; the constructor does not check its range.
        /// </summary>
        public int IndexInStandardFeatures
        {
            get;
            private set;
        }

        public List<FeatureValueDescriptor> FeatureValueDescriptors
        {
            get;
            private set;
        }

        public FeatureDescriptor(
            string name,
            int indexInStandardFeatures,
            List<FeatureValueDescriptor> featureValueDescriptors)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Feature must have a name");
            }

            if (featureValueDescriptors == null || featureValueDescriptors.Count == 0)
            {
                throw new ArgumentException("A non-empty list of feature value descriptors must be provided");
            }

            Name = name;

            IndexInStandardFeatures = indexInStandardFeatures;
            
            // The caller's list is kept by reference, so later removals through this object change
            // that same list.
            FeatureValueDescriptors = featureValueDescriptors;
        }

        /// <summary>
        /// Remove the feature value descriptor with the provided value. 
        /// This operation is used in cases where a feature value is no longer used. 
        /// See for example PNR 'Disable' which is not used any longer. 
        /// </summary>
        /// <param name="name">The name of the feature value descriptor to remove</param>
        internal void RemoveFeatureValueWithName(string name)
        {
            // Only the first entry with this name is removed; an unknown name leaves the list
            // unchanged.
            int indexForFeatureValueDescriptorWithName = this.GetIndexOfFeatureValueWithName(name);

            if (indexForFeatureValueDescriptorWithName != -1)
            {
                this.FeatureValueDescriptors.RemoveAt(indexForFeatureValueDescriptorWithName);
            }
        }

        public int GetIndexOfFeatureValueWithName(string name)
        {
            // Uses ordinal string equality; if names repeat, the first match wins, and -1 means no
            // entry has this name.
            return this.FeatureValueDescriptors.FindIndex(fvd => fvd.Name == name);
        }

        public string GetNameForFeatureValueWithIndex(int index)
        {
            // Index -1 passes through as the not-found marker, and any other index outside
            // 0..Count-1 throws. For example, with three values, 3 throws while -1 returns null.
            if (index != -1 && (index < 0 || index >= this.FeatureValueDescriptors.Count))
            {
                throw new ArgumentException("A valid index must be provided");
            }

            return index != -1 ? this.FeatureValueDescriptors[index].Name : null;
        }

        public int GetIndexOfFeatureValueWithCommandId(byte commandId)
        {
            return this.FeatureValueDescriptors.FindIndex(fvd => fvd.CommandId == commandId);
        }

        public byte GetCommandIdForFeatureValueWithIndex(int index)
        {
            if (index != -1 && (index < 0 || index >= this.FeatureValueDescriptors.Count))
            {
                throw new ArgumentException("A valid index must be provided");
            }

            // A missing entry (-1) gives 0xFF, so asking for the command ID of an unknown name
            // returns 0xFF.
            return index != -1 ? this.FeatureValueDescriptors[index].CommandId : (byte)0xFF;
        }

        public string GetNameForFeatureValueWithCommandId(byte commandId)
        {
            int index = this.GetIndexOfFeatureValueWithCommandId(commandId);

            // An unknown command ID gives -1 here, and so a null name rather than an exception.
            return this.GetNameForFeatureValueWithIndex(index);
        }

        public byte GetCommandIdForFeatureValueWithName(string name)
        {
            int index = this.GetIndexOfFeatureValueWithName(name);

            return this.GetCommandIdForFeatureValueWithIndex(index);
        }

        public override string ToString()
        {
            return "(Name: '" + this.Name + "', IndexInStandardFeatures: " + this.IndexInStandardFeatures + ", FeatureValueDescriptors: " + string.Join(", ", this.FeatureValueDescriptors) + ")";
        }
    }
}
