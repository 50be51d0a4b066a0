// Stands in for the cloud SDK's agent and for the cloud service behind it: own code written from the
// app's callers. There is no network: the service's work is done in memory for the process. The
// static methods in the last region are the service's back-end side (a fitter or an administrator
// publishing content), for a host or a test to call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ReSound.XPlatform.CloudAgentMobile.Models;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.CommonDataFormatAPI.Models;
using ReSound.XPlatform.Helpers;

namespace ReSound.XPlatform.CloudAgentMobile
{
    public static class CloudAgent
    {
        private class ConsentDocument { public string Id, Language, Xml; }
        private class Request { public RemoteServiceRequestDataModel Data; public PackageData Package; }
        private class FineTuning { public RemoteFineTuningDataModel Data; public RemoteFineTuningPackage Package; }
        private class Upload { public DateTimeOffset Time; public RemoteContentPackageData Data; }

        private static readonly object Gate = new object();
        private static string baseUri, agentLicence;
        private static readonly Dictionary<string, MobileDeviceWithHearingInstruments> Devices = new Dictionary<string, MobileDeviceWithHearingInstruments>();
        private static readonly Dictionary<string, HearingInstrumentDataModel> Instruments = new Dictionary<string, HearingInstrumentDataModel>();
        private static readonly Dictionary<string, CochlearPairingInfoModel> Pairings = new Dictionary<string, CochlearPairingInfoModel>();
        private static readonly Queue<string> Challenges = new Queue<string>();
        private static readonly List<ConsentDocument> ConsentDocuments = new List<ConsentDocument>();
        private static readonly Dictionary<string, ConsentModel> Consents = new Dictionary<string, ConsentModel>();
        private static readonly List<Request> Requests = new List<Request>();
        private static readonly List<FineTuning> FineTuningItems = new List<FineTuning>();
        private static readonly List<RemoteFirmwareUpdateDataModel> FirmwareUpdateItems = new List<RemoteFirmwareUpdateDataModel>();
        private static readonly Dictionary<string, string> ReleaseNotes = new Dictionary<string, string>();
        private static readonly Dictionary<string, RemoteFineTuningRatingsModel> Ratings = new Dictionary<string, RemoteFineTuningRatingsModel>();
        private static readonly List<Upload> Uploads = new List<Upload>();

        #region Agent and licence

        public static void SetBaseURI(string uri, Dictionary<string, string> headers = null)
        {
            // Another service address means a new session: the agent must be initialized again.
            lock (Gate)
                if (uri != baseUri) { baseUri = uri; agentLicence = null; }
        }

        // The licence server stand-in issues no client licence (and renews none), so no licence is valid.
        private static bool IsIssued(string licence) => false;

        public static Task<string> GetClientLicenseAsync(AppLicenseRequestModel request) =>
            Task.FromException<string>(Error(HttpStatusCode.Forbidden, "LICENSE_REFUSED", "No client licence is available"));

        public static Task<string> RenewClientLicenseAsync(string licence) => GetClientLicenseAsync(null);

        public static Task<bool> InitializeAgentAsync(string licence)
        {
            lock (Gate)
            {
                agentLicence = baseUri != null && IsIssued(licence) ? licence : null;
                return Task.FromResult(agentLicence != null);
            }
        }

        // Every service call runs here: under the lock, with the agent initialized with a valid licence.
        private static Task<T> Call<T>(Func<T> body)
        {
            try
            {
                lock (Gate)
                {
                    if (agentLicence == null)
                        throw Error(HttpStatusCode.Unauthorized, "SEC_05", "The client has no valid licence");
                    return Task.FromResult(body());
                }
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        #endregion

        #region Mobile device and instruments

        public static Task<string> RegisterMobileDeviceAsync(MobileDeviceWithHearingInstruments device) => Call(() =>
        {
            var copy = Copy(device);
            copy.DeviceID = NewId();
            Devices[copy.DeviceID] = copy;
            AddInstruments(copy);
            return copy.DeviceID;
        });

        public static Task<bool> RegisterMobileDeviceWithHIAsync(MobileDeviceWithHearingInstruments device) => Call(() =>
        {
            Device(device.DeviceID);
            AddInstruments(device);
            return true;
        });

        public static Task<bool> UpdateMobileDeviceInfoAsync(MobileDevice device) => Call(() =>
        {
            var known = Device(device.DeviceID);
            if (device is MobileDeviceWithHearingInstruments full)
            {
                Devices[device.DeviceID] = Copy(full);
                AddInstruments(full);
            }
            else
                JsonConvert.PopulateObject(JsonConvert.SerializeObject(device), known);
            return true;
        });

        public static Task<bool> UpdatePNSHandleAsync(MobileDevice device) => Call(() => { Device(device.DeviceID).PNSHandle = device.PNSHandle; return true; });

        public static Task<bool> UpdateLanguageAsync(string deviceId, string language) => Call(() => { Device(deviceId).Language = language; return true; });

        public static Task<bool> UpdateCochlearPairingInformation(CochlearPairingInfoModel info) => Call(() =>
        {
            Device(info.DeviceID);
            if (info.HIID == null || !Instruments.ContainsKey(info.HIID))
                throw NotFound("Hearing instrument");
            Pairings[info.HIID] = Copy(info);
            return true;
        });

        public static Task<string> GetHearingInstrumentsChallengeAsync() => Call(() =>
        {
            var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            Challenges.Enqueue(challenge);
            return challenge;
        });

        // A response is accepted once per challenge handed out, and only if it carries data.
        public static Task<bool> ValidateHIChallengeAsync(HiChallengeModel response) => Call(() =>
        {
            if (Challenges.Count == 0)
                return false;
            Challenges.Dequeue();
            return !string.IsNullOrEmpty(response?.Challenge) && !string.IsNullOrEmpty(response.HIID);
        });

        #endregion

        #region Consent

        public static Task<ConsentModel> GetLatestConsentAsync(string language, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft, string deviceId) => Call(() =>
        {
            var latest = LatestConsent(language) ?? throw NotFound("Consent");
            var given = deviceId != null && Consents.TryGetValue(deviceId, out var record) ? record : null;
            return new ConsentModel
            {
                ConsentID = latest.Id, ConsentPackage = latest.Xml, ConsentType = ConsentTypes.AppConsentResult,
                Status = given?.ConsentID == latest.Id ? given.Status : ConsentStatus.NotSet,
                IsNewVersionAvailable = given != null && given.ConsentID != latest.Id
            };
        });

        public static Task<ConsentModel> GetPatientConsentedInfoAsync(string deviceId, HearingInstrumentDataModel hi) => Call(() => PatientConsent(deviceId, true, ConsentStatus.Undefined));

        public static Task<ConsentModel> GetPatientConsentStatusAsync(string deviceId, HearingInstrumentDataModel hi) => Call(() => PatientConsent(deviceId, false, ConsentStatus.NotSet));

        public static Task<bool> SubmitPatientConsent(string patientName, string consentId, ConsentStatus status, HearingInstrumentDataModel hiRight,
            HearingInstrumentDataModel hiLeft, string deviceId, string language, string optionalConsent) => Call(() =>
        {
            var device = Device(deviceId);
            if (!ConsentDocuments.Any(d => d.Id == consentId))
                throw NotFound("Consent");
            device.Language = language ?? device.Language;
            Consents[deviceId] = new ConsentModel { ConsentID = consentId, Status = status, OptionalConsents = optionalConsent, AcceptedDate = DateTimeOffset.Now };
            return true;
        });

        public static Task<bool> UpdatePatientConsent(string consentId, ConsentStatus status, string deviceId, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft) => Call(() =>
        {
            var record = ConsentRecord(deviceId, consentId);
            record.Status = status;
            record.AcceptedDate = DateTimeOffset.Now;
            return true;
        });

        public static Task<bool> UpdateOptionalConsentsAsync(string consentId, string optionalConsent, string deviceId, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft) =>
            Call(() => { ConsentRecord(deviceId, consentId).OptionalConsents = optionalConsent; return true; });

        #endregion

        #region Remote service requests

        public static Task<string> SubmitRemoteServiceRequestAsync(string package) => Call(() =>
        {
            var request = new RemoteServicePackage();
            request.DeSerializeData(package);
            var contents = request.PackageContents;
            if (contents.Count == 0)
                throw Error(HttpStatusCode.BadRequest, "EMPTY_PACKAGE", "The request has no content");
            contents.ForEach(c => RequireConsent(c.MobileDeviceID));
            var now = DateTimeOffset.Now;
            var data = new PackageData();
            data.Metadata.PackageInformation.CreationTime = now;
            for (int i = 0; i < contents.Count; i++)
            {
                data.PayloadDataCollection.Add(new PayloadData { RawData = contents[i].PayLoadContent });
                data.Metadata.PayloadAssignments.Add(new PayloadAssignment { ContainerIndex = i, PayLoadType =
                    contents[i].RsrType == RemotePackageDataTypeRSR.Questionnaire ? RemotePackageAssignmentType.RemoteServiceRequestQuestionnaireContainer :
                    contents[i].RsrType == RemotePackageDataTypeRSR.FeedbackMessage ? RemotePackageAssignmentType.RemoteServiceRequestOtherAnswer : RemotePackageAssignmentType.Undefined });
            }
            var id = NewId();
            Requests.Add(new Request
            {
                Package = data,
                Data = new RemoteServiceRequestDataModel
                {
                    RSRID = id, Description = request.PackageDescription, RSRStatus = RSRStatus.RSRSent, ReceivedDate = now,
                    AutoReplyMsg = $"Request {id} received {now:u}",
                    HearingInstruments = contents.GroupBy(c => c.HearingInstrumentID).Select(g => g.First()).Select(c => new HearingInstrumentDataModel
                        { HIID = c.HearingInstrumentID, BTAddress = c.BleAddress, EarSide = c.Side, LastFittedID = c.FittingSessionID }).ToList()
                }
            });
            return Requests.Last().Data.AutoReplyMsg;
        });

        public static Task<List<RemoteServiceRequestDataModel>> GetRemoteServiceRequestsAsync(HearingInstrumentDataModel right, HearingInstrumentDataModel left) =>
            Call(() => Requests.Where(r => Matches(r.Data.HearingInstruments, right, left)).Select(r => Copy(r.Data)).ToList());

        public static Task<RemoteServiceRequestMobileStatusModel> GetRemoteServiceRequestCurrentStatusAsync(string rsrId, string hiid, string btAddress, bool includeRsrPackage, object options) => Call(() =>
        {
            var request = Requests.FirstOrDefault(r => r.Data.RSRID == rsrId && r.Data.HearingInstruments.Any(h => h.HIID == hiid)) ?? throw NotFound("Service request");
            return new RemoteServiceRequestMobileStatusModel
            {
                RSRID = rsrId, RSRStatus = request.Data.RSRStatus, DispenserMsg = request.Data.DispenserMsg,
                RSRPackage = includeRsrPackage ? JsonConvert.SerializeObject(request.Package) : null
            };
        });

        #endregion

        #region Remote fine-tuning and fitting ratings

        public static Task<List<RemoteFineTuningDataModel>> GetLatestRemoteFineTuningDataAsync(HearingInstrumentDataModel right, HearingInstrumentDataModel left) => Call(() =>
        {
            var items = FineTuningItems.Where(f => Matches(FineTuningInstruments(f), right, left)).ToList();
            // Handing an item to the app marks it as sent.
            items.Where(f => f.Data.RFTStatus == RFTStatus.SavedInCloud).ToList().ForEach(f => f.Data.RFTStatus = RFTStatus.SentToApp);
            return items.Select(f => Copy(f.Data)).ToList();
        });

        public static Task<string> GetRemoteFineTuningPackageAsync(string rftId, HearingInstrumentDataModel right, HearingInstrumentDataModel left) =>
            Call(() => FineTuningItem(rftId, right, left).Package.SerializeData());

        public static Task<string> GetRemoteFineTuningDispenserMessageAsync(string rftId, HearingInstrumentDataModel hi) =>
            Call(() => FineTuningItem(rftId, hi, null).Data.Description);

        public static Task<bool> UpdateRemoteFineTuningStatusAsync(string rftId, RFTStatus status, HearingInstrumentDataModel hiR, HearingInstrumentDataModel hiL) =>
            Call(() => { FineTuningItem(rftId, hiR, hiL).Data.RFTStatus = status; return true; });

        // One rating per fitting: the instrument and its last fitting id. An instrument never fitted has nothing to rate.
        public static Task<RemoteFineTuningRatingsModel> GetFittingRatingAsync(HearingInstrumentDataModel hiLeft, HearingInstrumentDataModel hiRight) => Call(() =>
        {
            var hi = hiLeft ?? hiRight ?? throw Error(HttpStatusCode.BadRequest, "NO_INSTRUMENT", "No hearing instrument given");
            if (!Ratings.TryGetValue(RatingKey(hi), out var rating))
                Ratings[RatingKey(hi)] = rating = new RemoteFineTuningRatingsModel
                {
                    Status = hi.LastFittedID == 0 ? RFTRatingsStatus.NoApplicationResult : RFTRatingsStatus.WaitingForUserResponse,
                    IsFirstFit = !Ratings.Keys.Any(k => k.StartsWith(hi.HIID + ":"))
                };
            return Copy(rating);
        });

        public static Task<bool> UpdateFittingRatingAsync(HearingInstrumentDataModel hiLeft, HearingInstrumentDataModel hiRight, RemoteFineTuningRatingsModel rating) => Call(() =>
        {
            var hi = hiLeft ?? hiRight ?? throw Error(HttpStatusCode.BadRequest, "NO_INSTRUMENT", "No hearing instrument given");
            Ratings[RatingKey(hi)] = Copy(rating);
            return true;
        });

        #endregion

        #region Remote firmware update

        public static Task<bool> IsRemoteOptimizationServiceAvailableAsync() => Call(() => RemoteOptimizationServiceAvailable);

        public static Task<bool> CanPerformRemoteOptimizationServiceOnGivenHIAsync(HearingInstrumentDataModel hi) => Call(() => RemoteOptimizationServiceAvailable && hi?.IsRFTEnabled == true);

        public static Task<bool> IsRemoteFirmwareUpdateServiceAvailableAsync() => Call(() => RemoteFirmwareUpdateServiceAvailable);

        public static Task<bool> CanPerformRemoteFirmwareUpdateOnGivenHIAsync(HearingInstrumentDataModel hi) => Call(() => RemoteFirmwareUpdateServiceAvailable && hi?.IsRFUEnabled == true);

        // The updates published for the instruments, with the status last reported for each; the package comes with DownloadRFUAsync.
        public static Task<List<RemoteFirmwareUpdateDataModel>> GetRFUHIStatusAsync(HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft, string deviceId) => Call(() =>
        {
            Device(deviceId);
            return FirmwareUpdateItems.Where(u => Matches(new[] { u.HearingInstrument }, hiRight, hiLeft)).Select(u => { var c = Copy(u); c.PackageData = null; return c; }).ToList();
        });

        public static Task<RemoteFirmwareUpdateDataModel> DownloadRFUAsync(string rfuId, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft) =>
            Call(() => Copy(FirmwareUpdateItem(rfuId, hiRight, hiLeft)));

        public static Task<bool> UpdateRFUHIStatusAsync(RemoteFirmwareUpdateDataModel status) => Call(() =>
        {
            var item = FirmwareUpdateItem(status.RFUID, status.HearingInstrument, null);
            if (status.RFUType == item.RFUType)
                item.Status = status.Status;
            return true;
        });

        public static Task<List<RFUReleaseNotesDataModel>> GetRFUReleaseNotesAsync(string languageCode, string firmwareVersion, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft) => Call(() =>
            FirmwareUpdateItems.Where(u => u.FirmwareVersion == firmwareVersion && Matches(new[] { u.HearingInstrument }, hiRight, hiLeft)).Select(u => new RFUReleaseNotesDataModel
            {
                MarketingInfo = ReleaseNotes[u.RFUID],
                MarketingInfoId = ReleaseNotes.Values.Distinct().ToList().IndexOf(ReleaseNotes[u.RFUID]),
                HearingInstrument = Copy(u.HearingInstrument)
            }).ToList());

        #endregion

        #region Uploads (usage logs, device history, my usage)

        public static Task<bool> SubmitAdlDataAsync(string package) => Call(() => Receive(package, RemotePackageDataTypeContent.ADLRawDoc));

        public static Task<bool> SubmitDhrDataAsync(string package) => Call(() => Receive(package, RemotePackageDataTypeContent.DeviceHistoryRecord));

        public static Task<bool> SubmitMyUsageAsync(string package) => Call(() => Receive(package, RemotePackageDataTypeContent.MyUsageInfo));

        public static Task<MyUsageCollection> GetMyUsageAsync(HearingInstrumentDataModel right, HearingInstrumentDataModel left, DateTime from, DateTime to, string deviceId) => Call(() =>
        {
            Device(deviceId);
            var usage = new MyUsageCollection();
            usage.AddRange(Uploads.Where(u => u.Data.RemoteContentType == RemotePackageDataTypeContent.MyUsageInfo && u.Time >= from && u.Time <= to
                && (u.Data.HearingInstrumentID == right?.HIID || u.Data.HearingInstrumentID == left?.HIID)).Select(u => Copy(u.Data)));
            return usage;
        });

        private static bool Receive(string package, RemotePackageDataTypeContent type)
        {
            var received = new RemoteContentPackage();
            received.DeSerializeData(package);
            foreach (var content in received.PackageContents)
            {
                RequireConsent(content.MobileDeviceID);
                if (content.RemoteContentType != type)
                    throw Error(HttpStatusCode.BadRequest, "WRONG_CONTENT", $"{content.RemoteContentType} content sent as {type}");
            }
            Uploads.AddRange(received.PackageContents.Select(c => new Upload { Time = DateTimeOffset.Now, Data = c }));
            return true;
        }

        #endregion

        #region State helpers

        private static ServiceException Error(HttpStatusCode status, string code, string message) => new ServiceException(status, code, message);

        private static ServiceException NotFound(string what) => Error(HttpStatusCode.NotFound, "NOT_FOUND", what + " not found");

        private static string NewId() => Guid.NewGuid().ToString("N");

        private static T Copy<T>(T value) => value == null ? value : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));

        private static MobileDeviceWithHearingInstruments Device(string id) =>
            id != null && Devices.TryGetValue(id, out var device) ? device : throw NotFound("Mobile device");

        private static void AddInstruments(MobileDeviceWithHearingInstruments device)
        {
            foreach (var hi in (device.HearingInstruments ?? new List<HearingInstrumentDataModel>()).Where(h => h?.HIID != null))
                Instruments[hi.HIID] = Copy(hi);
        }

        private static bool Matches(IEnumerable<HearingInstrumentDataModel> his, params HearingInstrumentDataModel[] wanted) =>
            his.Any(h => wanted.Any(w => w?.HIID != null && w.HIID == h?.HIID));

        private static ConsentDocument LatestConsent(string language) =>
            ConsentDocuments.LastOrDefault(d => d.Language == language) ?? ConsentDocuments.LastOrDefault();

        private static ConsentModel ConsentRecord(string deviceId, string consentId)
        {
            Device(deviceId);
            return Consents.TryGetValue(deviceId, out var record) && record.ConsentID == consentId ? record : throw NotFound("Consent");
        }

        private static ConsentModel PatientConsent(string deviceId, bool withPackage, ConsentStatus none)
        {
            Device(deviceId);
            if (!Consents.TryGetValue(deviceId, out var record))
                return new ConsentModel { Status = none, ConsentType = ConsentTypes.AppConsentResult };
            var document = ConsentDocuments.First(d => d.Id == record.ConsentID);
            var expires = ConsentValidity.HasValue ? record.AcceptedDate + ConsentValidity.Value : DateTimeOffset.MaxValue;
            return new ConsentModel
            {
                ConsentID = record.ConsentID, ConsentType = ConsentTypes.AppConsentResult, OptionalConsents = record.OptionalConsents,
                AcceptedDate = record.AcceptedDate, ExpirationDate = expires, ConsentPackage = withPackage ? document.Xml : null,
                Status = expires < DateTimeOffset.Now ? ConsentStatus.Expired : record.Status,
                IsNewVersionAvailable = LatestConsent(document.Language) != document
            };
        }

        // Data are taken only from a registered device whose user has granted consent.
        private static void RequireConsent(string deviceId)
        {
            Device(deviceId);
            var status = Consents.TryGetValue(deviceId, out var record) ? record.Status : ConsentStatus.NotSet;
            if (status != ConsentStatus.Accepted && status != ConsentStatus.ActiveAccepted)
                throw Error(HttpStatusCode.Forbidden, "CONSENT_REQUIRED", "The user has not granted consent");
        }

        private static IEnumerable<HearingInstrumentDataModel> FineTuningInstruments(FineTuning item) =>
            item.Package.PackageContents.Select(c => new HearingInstrumentDataModel { HIID = c.HearingInstrumentID });

        private static FineTuning FineTuningItem(string rftId, HearingInstrumentDataModel hi1, HearingInstrumentDataModel hi2) =>
            FineTuningItems.FirstOrDefault(f => f.Data.RFTID == rftId && Matches(FineTuningInstruments(f), hi1, hi2)) ?? throw NotFound("Fine-tuning");

        private static RemoteFirmwareUpdateDataModel FirmwareUpdateItem(string rfuId, HearingInstrumentDataModel hi1, HearingInstrumentDataModel hi2) =>
            FirmwareUpdateItems.FirstOrDefault(u => u.RFUID == rfuId && Matches(new[] { u.HearingInstrument }, hi1, hi2)) ?? throw NotFound("Firmware update");

        private static string RatingKey(HearingInstrumentDataModel hi) => hi.HIID + ":" + hi.LastFittedID;

        #endregion

        #region Service back end (fitter and administrator side)

        public static bool RemoteOptimizationServiceAvailable { get; set; } = true;

        public static bool RemoteFirmwareUpdateServiceAvailable { get; set; } = true;

        // How long a granted consent holds; null: until withdrawn.
        public static TimeSpan? ConsentValidity { get; set; }

        public static void PublishConsent(string consentId, string language, string consentXml)
        {
            lock (Gate)
                ConsentDocuments.Add(new ConsentDocument { Id = consentId, Language = language, Xml = consentXml });
        }

        public static IReadOnlyList<RemoteServiceRequestDataModel> ServiceRequests { get { lock (Gate) return Requests.Select(r => Copy(r.Data)).ToList(); } }

        public static void AnswerServiceRequest(string rsrId, string dispenserMessage, bool closed = true)
        {
            lock (Gate)
            {
                var request = Requests.FirstOrDefault(r => r.Data.RSRID == rsrId) ?? throw NotFound("Service request");
                request.Data.DispenserMsg = dispenserMessage;
                request.Data.RSRStatus = closed ? RSRStatus.RSRClosed : RSRStatus.RSRFailed;
            }
        }

        /// <summary>A fitter publishes fine-tuning settings for one or both instruments; returns the item's id.</summary>
        public static string PublishRemoteFineTuning(string description, string rsrId, params (HearingInstrumentDataModel Hi, RemotePackageDataTypeRFT Type, byte[] Settings)[] contents)
        {
            var package = new RemoteFineTuningPackage { PackageDescription = description };
            package.PackageContents.AddRange(contents.Select(c => new RemoteFineTuningPackageData
            {
                HearingInstrumentID = c.Hi.HIID, RftType = c.Type, CreationTime = DateTimeOffset.Now,
                PayLoadContent = JsonConvert.SerializeObject(c.Settings),
                RFTInitialAuthenticationPackage = Convert.ToBase64String(EncryptDecrptHelpers.Sign(EncryptDecrptHelpers.RftInitial, Convert.FromBase64String(c.Hi.HIID))),
                RFTFinalAuthenticationPackage = Convert.ToBase64String(EncryptDecrptHelpers.Sign(EncryptDecrptHelpers.RftFinal, SHA256.HashData(c.Settings)))
            }));
            var data = new RemoteFineTuningDataModel
            {
                RFTID = NewId(), RSRID = rsrId, Description = description, LastFittedID = contents.First().Hi.LastFittedID,
                RFTStatus = RFTStatus.SavedInCloud, ReceivedDate = DateTimeOffset.Now
            };
            lock (Gate)
                FineTuningItems.Add(new FineTuning { Data = data, Package = package });
            return data.RFTID;
        }

        public static IReadOnlyList<RemoteFineTuningDataModel> FineTunings { get { lock (Gate) return FineTuningItems.Select(f => Copy(f.Data)).ToList(); } }

        public static void DeleteRemoteFineTuning(string rftId)
        {
            lock (Gate)
                (FineTuningItems.FirstOrDefault(f => f.Data.RFTID == rftId) ?? throw NotFound("Fine-tuning")).Data.RFTStatus = RFTStatus.DeletedByDispenser;
        }

        /// <summary>An administrator releases firmware for an instrument, with its restore image; returns the update's id.</summary>
        public static string PublishFirmwareUpdate(HearingInstrumentDataModel hi, string firmwareVersion, FirmwareUpdateData update, FirmwareUpdateData restore, string releaseNotes)
        {
            var certificate = Convert.ToBase64String(EncryptDecrptHelpers.Sign(EncryptDecrptHelpers.RfuCertificate, Encoding.UTF8.GetBytes(firmwareVersion)));
            var package = new RemoteFirmwareUpdatePackage();
            foreach (var (type, image) in new[] { (RemotePackageDataTypeRFU.Update, update), (RemotePackageDataTypeRFU.Rollback, restore) }.Where(x => x.Item2 != null))
                package.PackageContents.Add(new RemoteFirmwareUpdatePackageData
                    { RfuType = type, PayLoadContent = JsonConvert.SerializeObject(new FirmwareUpdatePackageData { FirmwareData = image, PackageCertificate = certificate }) });
            var item = new RemoteFirmwareUpdateDataModel
            {
                RFUID = NewId(), RFUType = RemotePackageDataTypeRFU.Update, HearingInstrument = Copy(hi),
                FirmwareVersion = firmwareVersion, TargetedFirmwareVersion = firmwareVersion, PackageData = package.SerializeData()
            };
            lock (Gate)
            {
                FirmwareUpdateItems.Add(item);
                ReleaseNotes[item.RFUID] = releaseNotes;
            }
            return item.RFUID;
        }

        public static IReadOnlyList<RemoteFirmwareUpdateDataModel> FirmwareUpdates { get { lock (Gate) return FirmwareUpdateItems.Select(Copy).ToList(); } }

        public static IReadOnlyList<RemoteContentPackageData> ReceivedContent { get { lock (Gate) return Uploads.Select(u => Copy(u.Data)).ToList(); } }

        /// <summary>Forgets all service state (for tests).</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                baseUri = agentLicence = null;
                Devices.Clear(); Instruments.Clear(); Pairings.Clear(); Challenges.Clear(); ConsentDocuments.Clear(); Consents.Clear();
                Requests.Clear(); FineTuningItems.Clear(); FirmwareUpdateItems.Clear(); ReleaseNotes.Clear(); Ratings.Clear(); Uploads.Clear();
                RemoteOptimizationServiceAvailable = RemoteFirmwareUpdateServiceAvailable = true;
                ConsentValidity = null;
            }
        }

        #endregion
    }
}
