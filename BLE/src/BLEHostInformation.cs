using System;

namespace BLE
{
    /// <summary>
    /// Host information class which holds host version and other information like OS version and build. 
    /// This information is used while connecting to BLE device so that it would be easy to debug any
    /// connection issues.
    /// </summary>
    public class BLEHostInformation
    {
        /// <summary>
        /// Host name
        /// </summary>
        public string HostName { get; set; }
        /// <summary>
        /// Plugin version
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Operating system build details  
        /// </summary>
        public string OSBuild { get; set; }

        /// <summary>
        /// Operating system version details
        /// </summary>
        public string OSVersion { get; set; }

        /// <summary>
        /// OSSDK Version deails
        /// </summary>
        public string OSSDKVersion { get; set; }        
    }
}
