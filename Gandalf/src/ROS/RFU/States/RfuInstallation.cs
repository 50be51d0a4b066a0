/*
 * Runs a hearing-instrument firmware install and its optional restore, turning firmware-manager
 * progress and exceptions into state-machine events, then reports the outcome to the cloud.
 * PrepareAsync marks the flow as started, saves the cache and applies the update data with this
 * object as the progress sink. Report turns phase changes into events. PrepareRollbackAsync
 * applies the restore data through a nested reporter that only shows progress.
 * WriteCloudStatusToCloudAsync builds status records from CloudStatus and sends them in order,
 * then may drop the flow from the cache.
 */
using Gandalf.ROS.Common;
using Common;
using Cloud;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using Model;
using Newtonsoft.Json;
using MvvmCross.Platform;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Gandalf.ROS.RFU.States
{
    ///<summary>
    /// State where firmware update installation
    ///</summary>
    public sealed class RfuInstallation : AbstractRfuInstallation, IProgress<FirmwareUpdateProgress>
    {
        /// <summary>
        /// An prefix used for debugging.
        /// </summary>
        const string DebugPrefix = "#### RfuInstallation: ";

        /// <summary>
        /// Last phase passed to Report. Events fire only when the phase differs from this value, so
        /// repeated reports of one phase raise nothing.
        /// </summary>
        FirmwareUpdateManagerFirmwareUpdatePhase updatePhase = FirmwareUpdateManagerFirmwareUpdatePhase.Idle;

        public RfuInstallation(global::Common.Statemachine.Model.StateMachine<AbstractRfuInstallation> model, AbstractRfuPageViewModel viewModel, RfuFlow stateData) : base(model, viewModel, stateData)
        {
        }

        internal static bool SimulateRfuInstallation => false;

        /// <summary>
        /// Prepare the state
        /// </summary>
        public override async Task PrepareAsync()
        {
            // Resolved before the try block, so a failure here propagates instead of becoming a
            // Fail event.
            var mgr = Mvx.GetSingleton<IFirmwareUpdateManager>();

            await base.PrepareAsync();
            try
            {
                updatePhase = FirmwareUpdateManagerFirmwareUpdatePhase.Initialising;
                // Saved to the cache before the long-running update call, so the started flag is
                // persisted while the install runs.
                StateData.InstallationStarted = true;
                ROSCacheHelper.RfuCache.Save();
                // Passing this as the progress sink routes every update report through Report
                // below.
                await mgr.ApplyFirmwareUpdateAsync(CurrentPackage.HearingInstrument.HIID, CurrentPackage.UpdateData, this);
                // Reached only when the update call returns without throwing.
                CloudStatus = RfuInstallationStatus.Succeeded;
                Evaluate(EventNames.FinishingCompleted);
            }
            catch (FirmwareUpdateException fwEx)
            {
                await Task.Delay(200);
                Error = fwEx;
                // Firmware exceptions are mapped to a specific event name, while any other
                // exception falls through to the generic Fail event below.
                var evt = GetEventNameFromException(fwEx);
                Evaluate(evt);
            }
            catch (Exception ex)
            {
                await Task.Delay(200);
                Error = ex;
                var evt = EventNames.Fail;
                Evaluate(evt);
            }
        }

        /// <summary>
        /// Builds one cloud record for a package, and type defaults to Update.
        /// WriteCloudStatusToCloudAsync uses it for the extra records it sends.
        /// </summary>
        public static RemoteFirmwareUpdateDataModel CreateCloudUpdateModel(RemoteFirmwareUpdateInfo package, RFUStatus status, RemotePackageDataTypeRFU type = RemotePackageDataTypeRFU.Update) => new RemoteFirmwareUpdateDataModel()
        {
            RFUID = package.RfuId,
            Status = status,
            RFUType = type,
            HearingInstrument = package.HearingInstrument.ToHIDataModel()
        };

        public override async Task WriteCloudStatusToCloudAsync()
        {
            // Sends nothing when the install was aborted, or when an error exists that is not
            // FailedHINotFoundInDFUMode and no critical error occurred. In that case the flags are
            // set and the flow stays in the cache.
            if (CloudStatus == RfuInstallationStatus.Aborted || (FirmwareUpdateError != null && FirmwareUpdateError.IdleStatus != FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHINotFoundInDFUMode && !CriticalErrorHasOccurred))
            {
                StateData.InstallationStarted = false;
                StateData.InstallationAbortedFromBatteryFailure = true;
                ROSCacheHelper.RfuCache.Save();
                return;
            }

            var type = RemotePackageDataTypeRFU.Update;
            var status = RFUStatus.NotifiedtoApp;
            var statusUpdates = new List<RemoteFirmwareUpdateDataModel>();

            var cm = await global::Common.Singleton.Get<CloudManager>();

            // These defaults, NotifiedtoApp and Update, are sent if CloudStatus matches no case.
            // The NotStarted, InProgress and Failing cases throw before anything is sent.
            switch (CloudStatus)
            {
                case RfuInstallationStatus.NotStarted:
                    throw new InvalidOperationException($"No cloud status to report: Installation has not started");
                case RfuInstallationStatus.InProgress:
                    throw new InvalidOperationException($"No cloud status to report: Installation is ongoing");
                case RfuInstallationStatus.Failing:
                    throw new InvalidOperationException($"No cloud status to report: Installation is failing");
                case RfuInstallationStatus.Succeeded:
                    status = RFUStatus.AcceptedbyApp;
                    global::Common.Tracking.RFUTracker.FirmwareUpdateInstalled("Success", "Success", "NoFail");
                    break;
                case RfuInstallationStatus.Recovered:
                    // A recovered flow sends two records for the current package: Update with the
                    // error status, then the final record below as Rollback with AcceptedbyApp.
                    statusUpdates.Add(CreateCloudUpdateModel(CurrentPackage, GetCurrentErrorStatus(), RemotePackageDataTypeRFU.Update));
                    status = RFUStatus.AcceptedbyApp;
                    type = RemotePackageDataTypeRFU.Rollback;
                    global::Common.Tracking.RFUTracker.FirmwareUpdateInstalled("Fail", "Fail", "RoolBack");
                    break;
                case RfuInstallationStatus.Failed:
                    // A failed flow first sends a failed Rollback record. The final record below
                    // is then an Update carrying the error status.
                    statusUpdates.Add(CreateCloudUpdateModel(CurrentPackage, RFUStatus.Failed, RemotePackageDataTypeRFU.Rollback));

                    if (FirmwareUpdateError != null)
                    {
                        var eventName = GetEventNameFromException(FirmwareUpdateError);
                        // Converts the event name into a tracking label. Any name not listed, for
                        // example Fail, is tracked as Unknown.
                        var error = ("BluetoothFail".Equals(eventName) ? "Bluetooth" :
                                    "CertificateFail".Equals(eventName) ? "Certificate" :
                                       "BatteryFail".Equals(eventName) ? "HI Battery" : "Unknown");
                        global::Common.Tracking.RFUTracker.FirmwareUpdateInstalled("Fail", "Fail", error);
                    }
                    else
                    {
                        global::Common.Tracking.RFUTracker.FirmwareUpdateInstalled("Fail", "Fail", "Unknown");
                    }

                    status = GetCurrentErrorStatus();
                    break;
            }
            statusUpdates.Add(new RemoteFirmwareUpdateDataModel()
            {
                RFUID = CurrentPackage.RfuId,
                Status = status,
                RFUType = type,
                HearingInstrument = CurrentPackage.HearingInstrument.ToHIDataModel()
            });

            // After a failure, the next package gets the same failed Rollback and error-status
            // Update pair as the current one.
            if (NextPackage != null && CloudStatus == RfuInstallationStatus.Failed)
            {
                statusUpdates.Add(CreateCloudUpdateModel(NextPackage, RFUStatus.Failed, RemotePackageDataTypeRFU.Rollback));

                statusUpdates.Add(new RemoteFirmwareUpdateDataModel()
                {
                    RFUID = NextPackage.RfuId,
                    Status = status,
                    RFUType = type,
                    HearingInstrument = NextPackage.HearingInstrument.ToHIDataModel()
                });
            }

            // Records are sent one at a time in list order. If a call throws, the remaining
            // records are not sent and the cache entry is kept.
            foreach (var rfuStatus in statusUpdates)
            {
                await cm.UpdateRfuStatusAsync(rfuStatus);
            }

            // The flow is kept only when it succeeded and a next package exists. For example,
            // Succeeded with NextPackage set leaves the entry in the cache, while Succeeded with
            // no NextPackage removes it.
            if ((NextPackage == null || CloudStatus == RfuInstallationStatus.Failed) || CloudStatus == RfuInstallationStatus.Recovered)
            {
                var idx = ROSCacheHelper.RfuCache.Items.IndexOf(StateData);
                if (idx >= 0)
                {
                    ROSCacheHelper.RfuCache.Items.RemoveAt(idx);
                    ROSCacheHelper.RfuCache.Save();
                }
            }
        }

        /// <summary>
        /// Writes the package's restore data back to the instrument. RestoreFailed records whether
        /// this succeeded, and the result is raised as RestoreCompleted or an error event.
        /// </summary>
        public override async Task PrepareRollbackAsync()
        {
            await base.PrepareRollbackAsync();

            try
            {
                var mgr = Mvx.GetSingleton<IFirmwareUpdateManager>();

                // The separate reporter only shows progress, so restore progress never raises the
                // preparing or writing events.
                await mgr.ApplyFirmwareUpdateAsync(CurrentPackage.HearingInstrument.HIID, CurrentPackage.RestoreData, new RestoreProgressReporter(this));
                RestoreFailed = false;
                Evaluate(EventNames.RestoreCompleted);
            }
            catch (FirmwareUpdateException fwEx)
            {
                await Task.Delay(200);
                Error = fwEx;
                RestoreFailed = true;
                var evt = GetEventNameFromException(fwEx);
                Evaluate(evt);
            }
            catch (Exception ex)
            {
                await Task.Delay(200);
                Error = ex;
                RestoreFailed = true;
                var evt = EventNames.Fail;
                Evaluate(evt);
            }
        }

        /// <summary>
        /// Maps the stored firmware error to a cloud status: FailedHINotFoundInDFUMode gives
        /// FailedBootloader, and anything else, including no error, gives Failed.
        /// </summary>
        RFUStatus GetCurrentErrorStatus()
        {
            var status = RFUStatus.Failed;
            if(FirmwareUpdateError != null)
            {
                switch(FirmwareUpdateError.IdleStatus)
                {
                    case FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHINotFoundInDFUMode:
                    {
                        status = RFUStatus.FailedBootloader;
                        break;
                    }
                }
            }
            return status;
        }

        public void Report(FirmwareUpdateProgress value)
        {
            // When progress is hidden, both the display and the phase events are skipped, so
            // updatePhase is not advanced either.
            if (!ShowProgress)
                return;

            // Scales the completed fraction to a whole percentage. For example, 0.375 becomes
            // 37.5, which Convert.ToInt32 rounds to even, giving 38.
            DisplayProgress(Convert.ToInt32(value.PercentageCompleted * 100), value.EstimatedTimeToComplete);

            if (value.Phase == updatePhase)
                return;

            updatePhase = value.Phase;

            // Only two phases raise events: WritingCertificate ends preparing and CompletingUpdate
            // ends writing. Other phases just update updatePhase.
            switch (value.Phase)
            {
                case FirmwareUpdateManagerFirmwareUpdatePhase.WritingCertificate:
                    Evaluate(EventNames.PreparingCompleted);
                    break;
                case FirmwareUpdateManagerFirmwareUpdatePhase.CompletingUpdate:
                    Evaluate(EventNames.WritingCompleted);
                    break;
            }
        }

        /// <summary>
        /// Forwards restore progress to the owning state's display without checking ShowProgress or
        /// tracking phases.
        /// </summary>
        private class RestoreProgressReporter : IProgress<FirmwareUpdateProgress>
        {
            private readonly RfuInstallation installation;

            public RestoreProgressReporter(RfuInstallation installation)
            {
                this.installation = installation;
            }

            public void Report(FirmwareUpdateProgress value)
            {
                installation.DisplayProgress(Convert.ToInt32(value.PercentageCompleted * 100), value.EstimatedTimeToComplete);
            }
        }
    }
}
