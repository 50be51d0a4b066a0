/*
 * Declares the callback types that the firmware update and fine-tuning flows use. They report
 * progress, state changes and the need for recovery, and they fetch challenge responses, device
 * history, ADL info and gain data asynchronously. The file also declares the interface that checks
 * an instrument's mode and applies a firmware update.
 */
using ReSound.XPlatform.CommonDataFormatAPI.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Model
{
    public delegate void FirmwareUpdateProgressChanged(FirmwareUpdateProgress firmwareUpdateProgress);
    public delegate void FirmwareUpdateManagerStateChanged(FirmwareUpdateManagerState firmwareUpdateManagerState);
    public delegate void FirmwareUpdateRecoveryRequired(FirmwareUpdateRecoveryInfo firmwareUpdateRecoveryInfo);

    public delegate Task<byte[]> GetChallengeResponseAsync(byte[] challenge);
    public delegate Task<byte[]> GetDeviceHistoryRecordAsync(byte[] challenge);
    public delegate Task<ADLInfo> GetADLInfoAsync();
    public delegate Task<byte[]> GetAllGainDataArrayAsync();
    /// <summary>
    /// Takes the authentication package and the encrypted fitting block; the progress observer and
    /// the cancellation token are optional and default to null.
    /// </summary>
    public delegate Task ApplyRemoteFineTuningPackageAsync(byte[] rftInitialAuthenticationPackage, byte[] encryptedFittingBlock, IProgress<double> progressObserver = null, CancellationToken? token = null);

    /// <summary>
    /// Updates the firmware of an instrument and tells the mode the instrument is in.
    /// </summary>
    public interface IFirmwareUpdateManager
    {
        Task<FirmwareUpdateManagerHIMode> GetFirmwareUpdateHIModeAsync(byte[] hiid, bool awaitConnectedStateInNormalMode = true);
        Task ApplyFirmwareUpdateAsync(byte[] hiid, FirmwareUpdateData firmwareUpdateData, IProgress<FirmwareUpdateProgress> progressObserver = null);
        bool OngoingFirmwareUpdate();
    }
}
