using System.Collections.Generic;

namespace Model
{
    /// <summary>
    /// A Connectivity class reflects the structure and members from the response of CloudConnectivity() API call of HearingInstrumentChecker.json in the cloud. This JSON file contains configurations/data related to the Connectivity of Cloud to ADK. 
    /// </summary>
    public class Connectivity
    {
        #region CLASS MEMBERS

        /// <summary>
        /// This is to indicate whether the customer is eligible to work with private label (one brand) HIs.
        /// </summary>
        public bool IsPrivateLabelHIsSupported { get; set; }

        /// <summary>
        /// This is to indicate whether the customer is eligible to work with native (all brands) HIs.
        /// </summary>
        public bool IsNativeBrandHIsSupported { get; set; }

        /// <summary>
        /// This is to indicate platform availability by market.
        /// </summary>
        public List<ProductInformationPlatform> ProductInformationPlatform { get; set; } = new List<ProductInformationPlatform>();

        /// <summary>
        /// This is to indicate price point availability by market.
        /// </summary>
        public List<ProductInformationPricePoint> ProductInformationPricePoint { get; set; } = new List<ProductInformationPricePoint>();

        /// <summary>
        /// This is to indicate the HI brands allowed by the Customer.
        /// </summary>
        public ProductInformationBrand ProductInformationBrand { get; set; } = ProductInformationBrand.None;

        /// <summary>
        /// This is to indicate the HI price point families allowed by the Customer.
        /// </summary>
        public ProductInformationPricePointFamily ProductInformationPricePointFamily { get; set; } = ProductInformationPricePointFamily.None;

        /// <summary>
        /// This is to indicate the private label ids allowed by the Customer.
        /// </summary>
        public List<int> AllowedPrivateLabelId { get; set; } = new List<int>();

        /// <summary>
        /// This is to indicate whether the TSG volume should be disabled in the framework. If it is true, then ADK will disable the TSG volume control.
        /// </summary>
        public bool TSGVolumeDisabled { get; set; }

        /// <summary>
        /// This is to indicate whether the RSR function should be disabled in the framework. If it is true, then ADK will disable the RSR button completely.
        /// </summary>
        public bool RSRDisabled { get; set; }

        /// <summary>
        /// This is to indicate whether the cloud communication should be disabled in the framework. If it is true then ADK will disable all communications to the cloud and automatically handles all cases accordingly locally.
        /// </summary>
        public bool CloudDisabled { get; set; }

        /// <summary>
        /// This is to indicate the disabled standard functions in the framework. If it is Empty then ADK can enable all standard features. ADK will ignore the values that are outside these predefined values if any. The values can be any below:
        ///     Programs,
        ///     Volume,
        ///     MyVolume,
        ///     Tinnitus,
        ///     Transparency,
        ///     Lock,
        ///     Gain,
        ///     RSR
        /// </summary>
        public List<string> StandardFeaturesDisabled { get; set; } = new List<string>();

        #endregion
    }


    /// <summary>
    /// This class contains the Hearing Instrument Checker Connectivity JSON received from cloud current connectivity call.
    /// </summary>
    public static class HearingInstrumentCheckerJSON
    {
        /// <summary>
        /// The Hearing Instrument Checker Connectivity JSON.
        /// </summary>
        public static Connectivity HearingInstrumentCheckerData { get; set; }

        /// <summary>
        /// Set the connectivity JSON object.
        /// </summary>
        /// <param name="JSON">Connectivity JSON object.</param>
        public static void LoadHearingInstrumentCheckerJson(Connectivity JSON)
        {
            // Stores the reference as given into one static property shared by the whole process,
            // so the latest call wins for every reader. Null is accepted and clears the data, so
            // readers of HearingInstrumentCheckerData must handle null, including before anything
            // has been loaded. The property also has a public setter, so it can be replaced
            // without going through this method. No locking is done, so concurrent loads and reads
            // are not coordinated.
            HearingInstrumentCheckerData = JSON;
        }
    }
}
