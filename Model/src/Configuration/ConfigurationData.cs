using Newtonsoft.Json;
using System.Runtime.Serialization.Json;

namespace Model.Configuration
{
    /// <summary>
    /// Data container regarding the app configuration
    /// </summary>
    public struct ConfigurationData
    {
        /// <summary>
        /// The App-to-App URL
        /// </summary>
        public string ExternAppUrl;

        /// <summary>
        /// The Primary Cloud URL
        /// </summary>
        public string CloudUrl;

        /// <summary>
        /// The Adl Send Interval in minutes
        /// </summary>
        public long AdlSendInterval;

        /// <summary>
        /// Nudging Speed Factor matching a Wizard Individual Adlar Value of 75
        /// </summary>
        public double? NudgingSpeedFactor { get; set; }

        /// <summary>
        /// Control the enability of the the Test View.
        /// </summary>
        /// <value><c>true</c> if test view enabled; otherwise, <c>false</c>.</value>
        public bool? IsTestViewEnabled;

        /// <summary>
        /// If enabled, configuration is loaded from settings on app start.
        /// </summary>
        /// <value><c>true</c> if initial configuration enabled; otherwise, <c>false</c>.</value>
        public bool PersistentConfiguration;

        /// <summary>
        /// Returns an informative string of the configuration
        /// </summary>
        public override string ToString()
        {
            // Serializes the whole struct, so URLs appear in the output.
            return $"[{nameof(ConfigurationData)}: {JsonConvert.SerializeObject(this)}]";
        }
    }
}
