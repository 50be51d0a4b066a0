/*
 * Pairs a non-empty value name with a byte command ID, both fixed after construction;
 * FeatureDescriptor searches its list of these by either field.
 */
namespace Model
{
    using System;

    /// <summary>
    /// Describes a Feature Value
    /// </summary>
    public class FeatureValueDescriptor
    {
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Any byte is accepted, although FeatureDescriptor returns 0xFF as its not-found result.
        /// </summary>
        public Byte CommandId
        {
            get;
            private set;
        }

        public FeatureValueDescriptor(
            string name,
            Byte commandId)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Feature value must have a name");
            }

            Name = name;
            CommandId = commandId;
        }

        public override string ToString()
        {
            return "(Name: '" + this.Name + "', CommandId: " + this.CommandId + ")";
        }
    }
}
