// Stands in for the cloud SDK's agent: own code written from the app's callers. The agent needs a
// client licence from the service's licence server, and that server's stand-in issues none: so the
// agent is never initialized, and every service call is refused at its licence check.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ReSound.XPlatform.CloudAgentMobile.Models;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.CommonDataFormatAPI.Models;
using ReSound.XPlatform.Helpers;

namespace ReSound.XPlatform.CloudAgentMobile
{
    public static class CloudAgent
    {
        #region Agent and licence

        // There is no network: no service address is reached.
        public static void SetBaseURI(string uri, Dictionary<string, string> headers = null)
        {
        }

        public static Task<string> GetClientLicenseAsync(AppLicenseRequestModel request) =>
            Task.FromException<string>(new ServiceException(HttpStatusCode.Forbidden, "LICENSE_REFUSED", "No client licence is available"));

        public static Task<string> RenewClientLicenseAsync(string licence) => GetClientLicenseAsync(null);

        // No licence is valid: none was issued.
        public static Task<bool> InitializeAgentAsync(string licence) => Task.FromResult(false);

        // Every service call checks first that the agent was initialized with a valid licence.
        private static Task<T> Call<T>() =>
            Task.FromException<T>(new ServiceException(HttpStatusCode.Unauthorized, "SEC_05", "The client has no valid licence"));

        #endregion

        #region Mobile device and instruments

        public static Task<string> RegisterMobileDeviceAsync(MobileDeviceWithHearingInstruments device) => Call<string>();

        public static Task<bool> RegisterMobileDeviceWithHIAsync(MobileDeviceWithHearingInstruments device) => Call<bool>();

        public static Task<bool> UpdateMobileDeviceInfoAsync(MobileDevice device) => Call<bool>();

        public static Task<bool> UpdatePNSHandleAsync(MobileDevice device) => Call<bool>();

        public static Task<bool> UpdateLanguageAsync(string deviceId, string language) => Call<bool>();

        public static Task<bool> UpdateCochlearPairingInformation(CochlearPairingInfoModel info) => Call<bool>();

        public static Task<string> GetHearingInstrumentsChallengeAsync() => Call<string>();

        public static Task<bool> ValidateHIChallengeAsync(HiChallengeModel response) => Call<bool>();

        #endregion

        #region Consent

        public static Task<ConsentModel> GetLatestConsentAsync(string language, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft, string deviceId) => Call<ConsentModel>();

        public static Task<ConsentModel> GetPatientConsentedInfoAsync(string deviceId, HearingInstrumentDataModel hi) => Call<ConsentModel>();

        public static Task<ConsentModel> GetPatientConsentStatusAsync(string deviceId, HearingInstrumentDataModel hi) => Call<ConsentModel>();

        public static Task<bool> SubmitPatientConsent(string patientName, string consentId, ConsentStatus status, HearingInstrumentDataModel hiRight,
            HearingInstrumentDataModel hiLeft, string deviceId, string language, string optionalConsent) => Call<bool>();

        public static Task<bool> UpdatePatientConsent(string consentId, ConsentStatus status, string deviceId, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft) => Call<bool>();

        public static Task<bool> UpdateOptionalConsentsAsync(string consentId, string optionalConsent, string deviceId, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft) => Call<bool>();

        #endregion

        #region Remote service requests

        public static Task<string> SubmitRemoteServiceRequestAsync(string package) => Call<string>();

        public static Task<List<RemoteServiceRequestDataModel>> GetRemoteServiceRequestsAsync(HearingInstrumentDataModel right, HearingInstrumentDataModel left) => Call<List<RemoteServiceRequestDataModel>>();

        public static Task<RemoteServiceRequestMobileStatusModel> GetRemoteServiceRequestCurrentStatusAsync(string rsrId, string hiid, string btAddress, bool includeRsrPackage, object options) => Call<RemoteServiceRequestMobileStatusModel>();

        #endregion

        #region Remote fine-tuning and fitting ratings

        public static Task<List<RemoteFineTuningDataModel>> GetLatestRemoteFineTuningDataAsync(HearingInstrumentDataModel right, HearingInstrumentDataModel left) => Call<List<RemoteFineTuningDataModel>>();

        public static Task<string> GetRemoteFineTuningPackageAsync(string rftId, HearingInstrumentDataModel right, HearingInstrumentDataModel left) => Call<string>();

        public static Task<string> GetRemoteFineTuningDispenserMessageAsync(string rftId, HearingInstrumentDataModel hi) => Call<string>();

        public static Task<bool> UpdateRemoteFineTuningStatusAsync(string rftId, RFTStatus status, HearingInstrumentDataModel hiR, HearingInstrumentDataModel hiL) => Call<bool>();

        public static Task<RemoteFineTuningRatingsModel> GetFittingRatingAsync(HearingInstrumentDataModel hiLeft, HearingInstrumentDataModel hiRight) => Call<RemoteFineTuningRatingsModel>();

        public static Task<bool> UpdateFittingRatingAsync(HearingInstrumentDataModel hiLeft, HearingInstrumentDataModel hiRight, RemoteFineTuningRatingsModel rating) => Call<bool>();

        #endregion

        #region Remote firmware update

        public static Task<bool> IsRemoteOptimizationServiceAvailableAsync() => Call<bool>();

        public static Task<bool> CanPerformRemoteOptimizationServiceOnGivenHIAsync(HearingInstrumentDataModel hi) => Call<bool>();

        public static Task<bool> IsRemoteFirmwareUpdateServiceAvailableAsync() => Call<bool>();

        public static Task<bool> CanPerformRemoteFirmwareUpdateOnGivenHIAsync(HearingInstrumentDataModel hi) => Call<bool>();

        public static Task<List<RemoteFirmwareUpdateDataModel>> GetRFUHIStatusAsync(HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft, string deviceId) => Call<List<RemoteFirmwareUpdateDataModel>>();

        public static Task<RemoteFirmwareUpdateDataModel> DownloadRFUAsync(string rfuId, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft) => Call<RemoteFirmwareUpdateDataModel>();

        public static Task<bool> UpdateRFUHIStatusAsync(RemoteFirmwareUpdateDataModel status) => Call<bool>();

        public static Task<List<RFUReleaseNotesDataModel>> GetRFUReleaseNotesAsync(string languageCode, string firmwareVersion, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft) => Call<List<RFUReleaseNotesDataModel>>();

        #endregion

        #region Uploads (usage logs, device history, my usage)

        public static Task<bool> SubmitAdlDataAsync(string package) => Call<bool>();

        public static Task<bool> SubmitDhrDataAsync(string package) => Call<bool>();

        public static Task<bool> SubmitMyUsageAsync(string package) => Call<bool>();

        public static Task<MyUsageCollection> GetMyUsageAsync(HearingInstrumentDataModel right, HearingInstrumentDataModel left, DateTime from, DateTime to, string deviceId) => Call<MyUsageCollection>();

        #endregion
    }
}
