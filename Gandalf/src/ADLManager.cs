/*
 * Schedules uploads of ADL data read from each connected hearing instrument to the cloud. The
 * constructor takes the interval from configuration, subscribes to hearing-system configuration
 * changes and to cloud availability, then calls SendADLDataIfNeeded. That method compares the
 * persisted last-sync time with the interval and either sends at once or arms the timer for the
 * time left. Each timer expiry runs SendADLDataAsync: success stores the current UTC time and
 * re-arms for the full interval, most failures re-arm for RetryTimeout, and an unavailable cloud
 * instead turns on the availability monitor. All scheduling goes through ResetTimer, which keeps a
 * single armed timer in sendAdlTimer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BLE;
using Cloud;
using Common;
using Common.ErrorHandling;
using Model;
using Model.Configuration;
using MvvmCross.Platform;
using Nito.AsyncEx;
using Persistence;
using Timer = Common.Timer;

namespace Gandalf
{
    public class WriteToHearingInstrumentEventArgs : EventArgs
    {
        public bool WriteToHearingInstrument { get; private set; }

        public WriteToHearingInstrumentEventArgs(bool write) => WriteToHearingInstrument = write;
    }

    public class ADLManager : IManager
    {
        /// <summary>
        /// Static and writable, so the constructor and SetAdlInterval overwrite it for every
        /// instance; the seven-day value holds only until one of them runs.
        /// </summary>
        private static TimeSpan AdlInterval = TimeSpan.FromDays(7);
        private static readonly TimeSpan RetryTimeout = TimeSpan.FromMinutes(2);
        private Timer sendAdlTimer;
        /// <summary>
        /// Null means no successful send is known; it is mirrored by the persisted setting under
        /// LastSyncDataSettingsKey.
        /// </summary>
        private DateTime? lastSyncDate;
        private IPersistenceManager settingsManager;
        private const string DebugPrefix = "#### ADLManager: ";
        private readonly ConfigurationManager configurationManager;

        private const string LastSyncDataSettingsKey = "Gandalf.ADLManager.LastSyncDataSettingsKey";
        private const string LastSyncDateFormat = "O"; // round-trip format.
        private CloudAvailabilityMonitor cmMonitor;

        /// <summary>
        /// Re-evaluates the schedule right away, so a shorter interval that has already elapsed
        /// since the last sync starts a send immediately.
        /// </summary>
        public void SetAdlInterval(TimeSpan interval)
        {
            AdlInterval = interval;
            SendADLDataIfNeeded();
        }

        public ADLManager(ConfigurationManager config)
        {
            this.configurationManager = config;
            // AdlSendInterval is read as minutes; for example, 10080 gives seven days.
            AdlInterval = TimeSpan.FromMinutes(config.Configuration.AdlSendInterval);
            this.settingsManager = Mvx.GetSingleton<IPersistenceManager>();
            var hearingModel = Mvx.GetSingleton<IHearingModel>();
            // After a switch to any configuration other than None, a recorded sync is cleared both
            // on disk and in memory, and the next send is tried after RetryTimeout instead of
            // waiting out the remaining interval.
            hearingModel.LiveHearingSystem.HearingSystemConfigurationChanged += (hearingSystemConfiguration) =>
            {
                if (hearingSystemConfiguration != HearingSystemConfiguration.None)
                {
                    if (this.lastSyncDate != null)
                    {
                        this.settingsManager.SetUserSetting(LastSyncDataSettingsKey, "");
                        lastSyncDate = null;
                        ResetTimer(this.sendAdlTimer, RetryTimeout);
                    }
                }
            };
            var cm = Mvx.GetSingleton<CloudManager>();
            // The monitor forwards availability changes only while HandleChanges is true, which
            // SendADLDataAsync sets when the cloud cannot log data.
            cmMonitor = new CloudAvailabilityMonitor(cm, (obj) => CloudAvailabilityChangedHandler(obj));
            SendADLDataIfNeeded();
        }

        /// <summary>
        /// Runs on timer expiry and is also called directly with a null sender from
        /// SendADLDataIfNeeded. Failures need no handling here because SendADLDataAsync re-arms the
        /// timer itself.
        /// </summary>
        private async void SendAdlTimer_timerExpired(object s, EventArgs e)
        {
            var success = await SendADLDataAsync();
            if (success)
            {
                var dt = DateTime.UtcNow;
                // Stored with the invariant round-trip format so that SendADLDataIfNeeded can
                // parse it back exactly, including its UTC kind.
                this.settingsManager.SetUserSetting(LastSyncDataSettingsKey, dt.ToString(LastSyncDateFormat, System.Globalization.CultureInfo.InvariantCulture));
                this.lastSyncDate = dt;
                ResetTimer(s as Timer, AdlInterval);
            }
        }

        /// <summary>
        /// Returns true only after the cloud call completes for every connected instrument. Each
        /// guard below returns false, and nearly all of them re-arm the retry timer. throwOnError
        /// affects only a failure of the final upload.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SendADLDataAsync(bool throwOnError = false)
        {
            var hm = Mvx.GetSingleton<IHearingModel>();
            var cm = Mvx.GetSingleton<CloudManager>();
            var fm = Mvx.GetSingleton<IFirmwareUpdateManager>();

            var adlResult = new Dictionary<IHearingInstrument, ADLInfo>();
            if (hm.DemoMode)
            {
                ResetTimer(sendAdlTimer, RetryTimeout);
                return false;
            }

            // No timer is re-armed on this path; the next attempt depends on
            // CloudAvailabilityChangedHandler firing once logging becomes possible.
            if (cm.IsCloudAvailable == false || cm.CloudAvailability.CanLogData == false)
            {
                cmMonitor.HandleChanges = true;
                return false;
            }


            if (hm.LiveHearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.None)
            {
                ResetTimer(sendAdlTimer, RetryTimeout);
                return false;
            }
            if (hm.LiveHearingSystem.HearingSystemFullyConnected() == false)
            {
                ResetTimer(sendAdlTimer, RetryTimeout);
                return false;
            }

            // If any connected instrument is busy reading history, applying a fine-tuning package
            // or streaming, the send is deferred by RetryTimeout.
            if (!CheckConnectedHearingInstruments(hm, hi => hi.GettingDeviceHistoryRecord, "Unable to send ADL: Getting device history record"))
                return false;

            if (!CheckConnectedHearingInstruments(hm, hi => hi.ApplyingRemoteFineTuningPackage, "Unable to send ADL: Ongoing RFT apply"))
                return false;

            if (!CheckConnectedHearingInstruments(hm, hi => hi.IsStreamingAudio, "Unable to send ADL: Hearing system is streaming audio"))
                return false;

            if (fm.OngoingFirmwareUpdate())
            {
                ResetTimer(sendAdlTimer, RetryTimeout);
                return false;
            }

            foreach (var hi in hm.LiveHearingSystem.GetConnectedHearingInstruments())
            {
                try
                {
                    // The result is stored before it is checked. Data of length zero or one, a
                    // missing ADLInfo, or a zero timestamp from any single instrument aborts the
                    // whole upload.
                    var adlInfo = adlResult[hi] = await hi.GetADLInfoAsync();
                    if (adlInfo?.ADLData == null || adlInfo.ADLData.Length <= 1 || adlInfo.Timestamp == 0)
                    {
                        ResetTimer(sendAdlTimer, RetryTimeout);
                        return false;
                    }
                }
                catch (BLEDeviceException e)
                {
                    await LogError("Failed to get ADL data", e);
                    ResetTimer(sendAdlTimer, RetryTimeout);
                    return false;
                }

            }

            // The connected list is queried again after the awaits; if an instrument connected or
            // disconnected meanwhile, the counts differ and the upload is deferred.
            if (adlResult.Count != hm.LiveHearingSystem.GetConnectedHearingInstruments().Count)
            {
                ResetTimer(sendAdlTimer, RetryTimeout);
                return false;
            }

            try
            {
                // A Dictionary enumerates Keys and Values in matching order, so the two arrays
                // pair each instrument with its own ADLInfo by index.
                await cm.SendADLInfoAsync(adlResult.Keys.ToArray(), adlResult.Values.ToArray());
            }
            catch (Exception e)
            {
                await LogError("Failed to send ADL data", e);
                // The rethrow leaves the timer unarmed, so a caller that passes true takes over
                // the retry.
                if (throwOnError)
                    throw;
                ResetTimer(sendAdlTimer, RetryTimeout);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A blank persisted value keeps the in-memory date. For example, with a 7-day interval and
        /// a last sync 5 days ago, timeLeft is 2 days and the timer is armed for that; a sync 8
        /// days ago gives a negative value and sends now.
        /// </summary>
        public void SendADLDataIfNeeded()
        {
            var lastSync = settingsManager.GetUserSettingAsString(LastSyncDataSettingsKey);
            if (!string.IsNullOrWhiteSpace(lastSync))
                lastSyncDate = DateTime.ParseExact(lastSync, LastSyncDateFormat, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind);
            if (lastSyncDate == null)
            {
                SendAdlTimer_timerExpired(null, null);
                return;
            }

            TimeSpan timeLeft = AdlInterval - (DateTime.UtcNow - lastSyncDate.Value);
            // Zero or negative time left means the interval has already passed.
            if (timeLeft.Ticks < 1)
            {
                SendAdlTimer_timerExpired(null, null);
                return;
            }

            ResetTimer(this.sendAdlTimer, timeLeft);
        }

        public void OnManagerSystemShutdown()
        {
            // The upload timer stops with the app.
            sendAdlTimer?.StopTimer();
        }

        public void OnManagerSystemReady()
        {
        }

        /// <summary>
        /// Logs at Warn level to the BLE device, cloud and file log sources together.
        /// </summary>
        private async System.Threading.Tasks.Task LogError(string message, Exception error)
        {
            var lm = await Singleton.Get<LogManager>();
            lm.LogError(error, MessageLevel.Warn, LogSource.BLEDevice | LogSource.Cloud | LogSource.File, message);
        }

        /// <summary>
        /// Stops the running timer and arms a new one for the interval; when it expires the send
        /// runs again.
        /// </summary>
        void ResetTimer(Timer oldTimer, TimeSpan interval)
        {
            // Both the passed timer and the current field are stopped. Callers pass either the
            // field or the timer that just expired, so at most one timer stays armed.
            oldTimer?.StopTimer();
            sendAdlTimer?.StopTimer();
            sendAdlTimer = new Timer(interval);
            sendAdlTimer.timerExpired += SendAdlTimer_timerExpired;
            sendAdlTimer.StartTimer();
        }

        /// <summary>
        /// Once logging is possible again, the monitor stops forwarding and a send is scheduled one
        /// second later.
        /// </summary>
        private void CloudAvailabilityChangedHandler(CloudManager cm)
        {
            if (cm.CloudAvailability.CanLogData)
            {
                this.cmMonitor.HandleChanges = false;
                ResetTimer(this.sendAdlTimer, TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Subscribes to the cloud manager once in its constructor and gates each event with
        /// HandleChanges, which starts false; a null manager gets no subscription.
        /// </summary>
        class CloudAvailabilityMonitor
        {
            public CloudAvailabilityMonitor(CloudManager cm, Action<CloudManager> changedAction)
            {
                this.ChangedAction = changedAction;
                this.Cm = cm;

                if (cm != null)
                {
                    cm.CloudAvailabilityChanged += CloudAvailabilityChangedHandler;
                }
            }

            public CloudManager Cm { get; }

            public Action<CloudManager> ChangedAction { get; }

            public bool HandleChanges { get; set; }

            private void CloudAvailabilityChangedHandler(object sender, EventArgs e)
            {
                if (HandleChanges && ChangedAction != null)
                    ChangedAction(sender as CloudManager);
            }
        }

        /// <summary>
        /// Returns true when no connected instrument matches the predicate; otherwise it schedules
        /// a retry after RetryTimeout and returns false.
        /// </summary>
        private bool CheckConnectedHearingInstruments(IHearingModel hearingModel, Func<IHearingInstrument, bool> predicate, string debugMessage)
        {
            var isTrue = hearingModel.LiveHearingSystem.GetConnectedHearingInstruments().Any(predicate);
            if (isTrue)
            {
                ResetTimer(this.sendAdlTimer, RetryTimeout);
                return false;
            }
            return true;
        }
    }
}
