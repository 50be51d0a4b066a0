/*
 * Sends device history records for connected hearing instruments to the cloud through
 * IDHRRepository. A record is sent when none is stored for the instrument's UUID, or when its
 * firmware revision or last fitted ID has changed. Sends start at construction, after each
 * AppRegisteredInCloud event, and when an instrument present at construction changes to Connected.
 * All of them pass through SendDHRAsync, whose AsyncLock lets only one check-and-send run at a
 * time, so the stored list is updated before the next check reads it.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Cloud;
using Model;
using Nito.AsyncEx;

namespace Gandalf
{
    public class DHRManager : IDHRManager
    {
        private readonly IHearingSystem LiveHearingSystem;
        private readonly ICloudManager CloudManager;
        private readonly IDHRRepository DHRRepository;
        private readonly AsyncLock DHRLock = new AsyncLock();

        public DHRManager(IHearingModel hearingModel, ICloudManager cloudManager, IDHRRepository dhrRepository)
        {
            LiveHearingSystem = hearingModel.LiveHearingSystem;
            CloudManager = cloudManager;
            DHRRepository = dhrRepository;
            Setup();
        }

        private void Setup()
        {
            AttachToHearingInstrumentsChanges(LiveHearingSystem);
            // Both sends start without being awaited, so the constructor returns before any of
            // them finishes.
            CloudManager.AppRegisteredInCloud += (sender, e) => { var registeredTask = SendDHRForConnectedHearingInstruments(); };
            var task = SendDHRForConnectedHearingInstruments();
        }

        private async Task SendDHRForConnectedHearingInstruments()
        {
            await Task.WhenAll(LiveHearingSystem.GetConnectedHearingInstruments().Select(SendDHRAsync).ToArray());
        }

        public async Task SendDHRAsync(IHearingInstrument hearingInstrument)
        {
            // Holding the lock across CanSendDHR and the send stops two triggers for one
            // instrument from both seeing the old record and sending twice.
            using (await DHRLock.LockAsync())
            {
                if (CanSendDHR(hearingInstrument))
                {
                    await DHRRepository.SendDRHData(hearingInstrument);
                }
            }
        }

        public bool CanSendDHR(IHearingInstrument hearingInstrument)
        {
            if (!IsHearingInstrumentReady(hearingInstrument))
                return false;

            if (!IsConsentGiven())
                return false;

            var dHRModel = DHRRepository.DHRModelList.FirstOrDefault(x => x.UUID == hearingInstrument.UUID);
            // No stored record for this UUID means nothing was sent yet, so it is sent now.
            if (dHRModel == null)
                return true;

            return IsUnknownHearingInstrument(dHRModel, hearingInstrument) ||
                   DidFirmwareChange(dHRModel, hearingInstrument) ||
                   DidLastFittedIDChange(dHRModel, hearingInstrument);
        }

        private bool IsHearingInstrumentReady(IHearingInstrument hearingInstrument)
        {
            return hearingInstrument.State == HearingInstrumentState.Connected;
        }

        private bool IsConsentGiven()
        {
            // A null IsRfuAvailable counts the same as false.
            return CloudManager.CloudAvailability.IsRfuAvailable.HasValue && CloudManager.CloudAvailability.IsRfuAvailable.Value;
        }

        private bool IsUnknownHearingInstrument(DHRModel dHRModel, IHearingInstrument hearingInstrument)
        {
            return dHRModel.UUID != hearingInstrument.UUID;
        }

        private bool DidFirmwareChange(DHRModel dHRModel, IHearingInstrument hearingInstrument)
        {
            return dHRModel.Firmware != hearingInstrument.Info.FirmwareRevision;
        }

        private bool DidLastFittedIDChange(DHRModel dHRModel, IHearingInstrument hearingInstrument)
        {
            return !(dHRModel.LastFittedID == hearingInstrument.LastFittedId);
        }

        private async void HiPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            IHearingInstrument hi = sender as IHearingInstrument;
            if (e.PropertyName == nameof(hi.State) && hi.State == HearingInstrumentState.Connected)
            {
                await SendDHRAsync(hi);
            }
        }

        private void AttachToHearingInstrumentsChanges(IHearingSystem newHearingSystem)
        {
            // ToList takes a snapshot, so the handler is attached only to instruments in the
            // collection at this moment.
            newHearingSystem.HearingInstruments.ToList().ForEach(hi => hi.PropertyChanged += HiPropertyChanged);
        }
    }
}
