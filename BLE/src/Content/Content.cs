using System.Collections.Generic;
using BLE.HI;

namespace BLE.Content
{
    /// <summary>
    /// Service content that get passed to client
    /// </summary>
    public class ServiceContent
    {
        /// <summary>
        /// Name of the service, anyone on this list https://developer.bluetooth.org/gatt/services/Pages/ServicesHome.aspx
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// UUID of the service
        /// </summary>
        public string UUID { get; set; }

        /// <summary>
        /// List of properties contained in the service
        /// </summary>
        public List<PropertyContent> Properties { get; set; } = new  List<PropertyContent>();
    }

    /// <summary>
    /// Content for property in the service
    /// </summary>
    public class PropertyContent
    {
        /// <summary>
        /// Handle of the property
        /// </summary>
        public int Handle { get; set; }

        /// <summary>
        /// Name of the property, anyone on this list https://developer.bluetooth.org/gatt/characteristics/Pages/CharacteristicsHome.aspx,
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// UUID of the property
        /// </summary>
        public string UUID { get; set; }

        /// <summary>
        /// value of the property in byte array
        /// </summary>
        public byte[] Value { get; set; }

        /// <summary>
        /// value of the property in string, this value is for quick coding for the test side, by using the content, 
        /// they can infer to the actual value and highly anticipate that we have corrbondant field in the 
        /// real class.
        /// </summary>
        public string Content { get; set; }
    }

    /// <summary>
    /// HI content for HI services in the device
    /// </summary>
    public class HIContent
    {
        /// <summary>
        /// HI bounding information
        /// </summary>
        public TrustedBondInformation boundInformation { get; set; }

        /// <summary>
        /// HI content containing the services and 
        /// their value that need to be passed to HI client(automation)
        /// </summary>
        public List<ServiceContent> Services { get; set; } = new List<ServiceContent>();
    }
}
