// Stands in for the cloud SDK's data models and enums: own code written from the app's callers.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.Common;
using ReSound.XPlatform.CommonDataFormatAPI.Models;

namespace ReSound.XPlatform.Common
{
    public enum EarSide { Left = 1, Right = 2, Both = 3 }
}

namespace ReSound.XPlatform.CloudCommonData
{
    // Several members are two spellings of one status; they share a value.
    public enum ConsentStatus
    {
        Undefined = 0, eConsentStatusUnknown = Undefined,
        Accepted = 1, eConsentStatusGranted = Accepted, Given = Accepted,
        ActiveAccepted = 2,
        Rejected = 3, eConsentStatusDenied = Rejected,
        Revoked = 4, eConsentStatusWithdrawn = Revoked,
        Expired = 5, NotSet = 6, NotAllowed = 7, NotVisible = 8, Generated = 9
    }

    public enum ConsentTypes { AppConsentResult = 1, ImportedFittingResult = 2, FittingResult = 3 }

    // Values match the app's own RFT status enum.
    public enum RFTStatus
    {
        NotDefined = 0, SavedInCloud = 300, SentToApp = 301, DownloadedByApp = 302,
        AcceptedAndAppliedByApp = 303, DeletedByDispenser = 304, Failed = 305, RejectedByApp = 306
    }

    public enum RSRStatus { RSRNotDefined = 0, RSRClosed = 1, RSRFailed = 2, RSRSent = 3 }

    // A firmware package is an update or a rollback (restore); the other names are spellings of those two.
    public enum RemotePackageDataTypeRFU
    {
        Update = 1, FirmwareUpdate = Update, FirmwareUpdateData = Update,
        Rollback = 2, FirmwareRestoreData = Rollback
    }

    public enum RemotePackageDataTypeRFT { Undefined = 0, ManualRFTOfflineDispenser = 1, ManualRFTOfflineRestore = 2, AutomaticRFU = 3, ManualRFTOnline = 4 }

    public enum RemotePackageDataTypeContent { ADLRawDoc = 1, DeviceHistoryRecord = 2, MyUsageInfo = 3 }

    public enum RemotePackageDataTypeRSR { AppHISettings = 1, Questionnaire = 2, FeedbackMessage = 3 }

    // Neutral is "not rated yet"; Satisfied is the best rating.
    public enum RFTRatingsValue { Neutral = 0, Unknown = Neutral, Bad = 1, Medium = 2, Good = 3, Satisfied = Good }

    public enum RFTRatingsStatus
    {
        NoApplicationResult = 0, WaitingForUserResponse = 1,
        Dismissed = 2, NotInterested = Dismissed,
        Completed = 3, RatingsAlreadySent = Completed
    }

    // FpBetter: the previous fitting was better, i.e. the new one is worse.
    public enum FittingComparisonValue { NotSelected = 0, Better = 1, Same = 2, Worse = 3, FpBetter = Worse }

    public enum RSRQuestionnaireQuestionType { SingleAnswer = 1, SingleSelection = 2, MultipleChoice = 3, MultipleAnswers = 4, OpenEnded = 5 }

    public enum RSRQuestionnaireQuestionAnswerType { Textual = 1, BooleanOrCheckbox = 2, UserResponse = 3, OpenEndedResponse = 4, Custom = 5 }
}

namespace ReSound.XPlatform.CloudCommonData.Models
{
    public class HearingInstrumentDataModel
    {
        public string HIID { get; set; }
        public string BTAddress { get; set; }
        public EarSide EarSide { get; set; }
        public uint LastFittedID { get; set; }
        public string FirmwareVersion { get; set; }
        public bool IsRFTEnabled { get; set; }
        public bool IsRFUEnabled { get; set; }
        public short BrandId { get; set; }
        public int CustomerCode { get; set; }
        public string DeviceName { get; set; }
    }

    public class ConsentModel
    {
        public string ConsentID { get; set; }
        public ConsentStatus Status { get; set; }
        public ConsentTypes ConsentType { get; set; }
        public string ConsentPackage { get; set; }
        public string OptionalConsents { get; set; }
        public DateTimeOffset AcceptedDate { get; set; }
        public DateTimeOffset ExpirationDate { get; set; }
        public bool IsNewVersionAvailable { get; set; }
    }

    public class RemoteFineTuningRatingsModel
    {
        public RFTRatingsStatus Status { get; set; }
        public RFTRatingsValue Value { get; set; }
        public FittingComparisonValue FittingComparison { get; set; }
        public bool IsFirstFit { get; set; }
    }

    public class RSRQuestionnaireInfo
    {
        public string LanguageId { get; set; }
        public List<RSRQuestionnaireQuestionInfo> Questions { get; set; }
    }

    public class RSRQuestionnaireQuestionInfo
    {
        public string TitleId { get; set; }
        public RSRQuestionnaireQuestionType QuestionType { get; set; }
        public List<RSRQuestionnaireQuestionAnswerInfo> Answers { get; set; }
    }

    public class RSRQuestionnaireQuestionAnswerInfo
    {
        public RSRQuestionnaireQuestionAnswerType AnswerType { get; set; }
        public string TextualAnswerId { get; set; }
        public string TextualAnswerFallback { get; set; }
        public string OtherAnswer { get; set; }
        public string IconId { get; set; }
        public bool IsSelectedAnswer { get; set; }
    }

    public class RemoteServiceRequestDataModel
    {
        public string RSRID { get; set; }
        public string Description { get; set; }
        public string AutoReplyMsg { get; set; }
        public string DispenserMsg { get; set; }
        public RSRStatus RSRStatus { get; set; }
        public DateTimeOffset ReceivedDate { get; set; }
        public List<HearingInstrumentDataModel> HearingInstruments { get; set; } = new List<HearingInstrumentDataModel>();
    }

    public class RemoteFineTuningDataModel
    {
        public string RFTID { get; set; }
        public string RSRID { get; set; }
        public string Description { get; set; }
        public uint LastFittedID { get; set; }
        public RFTStatus RFTStatus { get; set; }
        public DateTimeOffset ReceivedDate { get; set; }
    }

    public class RemoteFirmwareUpdateDataModel
    {
        public string RFUID { get; set; }
        public RemotePackageDataTypeRFU RFUType { get; set; }
        // The app reports its own RFU status enum value here; the service keeps it as given.
        public object Status { get; set; }
        public HearingInstrumentDataModel HearingInstrument { get; set; }
        public string FirmwareVersion { get; set; }
        public string TargetedFirmwareVersion { get; set; }
        public string PackageData { get; set; }
    }

    public class RFUReleaseNotesDataModel
    {
        public int MarketingInfoId { get; set; }
        public string MarketingInfo { get; set; }
        public HearingInstrumentDataModel HearingInstrument { get; set; }
    }

    public class CochlearPairingInfoModel
    {
        public string DeviceID { get; set; }
        public string HIID { get; set; }
        public string BTAddress { get; set; }
        public EarSide EarSide { get; set; }
        public uint LastFittedID { get; set; }
        public string LeaOwnID { get; set; }
        public string LeaOtherID { get; set; }
        public string ModelName { get; set; }
        public string SerialNumber { get; set; }
    }

    public class HiChallengeModel
    {
        public string HIID { get; set; }
        public string Challenge { get; set; }
    }

    public class AppLicenseRequestModel
    {
        public List<HearingInstrumentDataModel> HearingInstruments { get; set; }
    }

    public class AppHISettingModel
    {
        public AppHISettingModel(EarSide side, AlgoPackage algoPackage) { Side = side; AlgoPackage = algoPackage; }

        public EarSide Side { get; private set; }
        public AlgoPackage AlgoPackage { get; private set; }
        public byte[] GainData { get; private set; }
        public byte[] StdFeatures { get; private set; }

        public void AddData(byte[] gainData, byte[] stdFeatures) { GainData = gainData; StdFeatures = stdFeatures; }

        public string Serialize() => JsonConvert.SerializeObject(this);
    }

    public class ADLPackageDataModel
    {
        public EarSide Side { get; set; }
        public uint FittedPrograms { get; set; }
        public uint[] ProgramEnvironmentIds { get; set; }
        public string ADLRawData { get; set; }

        public string Serialize() => JsonConvert.SerializeObject(this);
    }

    public class ADLDataModel
    {
        public string ADLPackage { get; set; }
        public List<HearingInstrumentDataModel> HearingInstruments { get; set; }
    }

    public class AppProgramDataModel
    {
        public uint ProgramEnvironmentId { get; set; }
        public short ProgramIndex { get; set; }
    }

    // The usage records uploaded for the instruments in the requested time span.
    public class MyUsageCollection : List<RemoteContentPackageData> { }
}

namespace ReSound.XPlatform.CloudAgentMobile.Models
{
    public enum Platform { Undefined = 0, Android = 1 }

    public class MobileDevice
    {
        public string DeviceID { get; set; }
        public string DeviceType { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string OSVersion { get; set; }
        public string PNSHandle { get; set; }
    }

    public class MobileDeviceWithHearingInstruments : MobileDevice
    {
        public Platform Platform { get; set; }
        public string Language { get; set; }
        public string PackageId { get; set; }
        public string AppVersion { get; set; }
        public List<HearingInstrumentDataModel> HearingInstruments { get; set; }
    }

    public class RemoteServiceRequestMobileStatusModel
    {
        public string RSRID { get; set; }
        public RSRStatus RSRStatus { get; set; }
        public string DispenserMsg { get; set; }
        public string RSRPackage { get; set; }
    }
}
