/*
 * Contract for cloud operations: reading and updating fine-tuning ratings, sending a hearing
 * instrument's device history records, reporting cloud availability, and raising an event once the
 * app is registered.
 */
using System;
using Model;
using System.Threading.Tasks;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Cloud
{
    public interface ICloudManager
    {
        Task<RemoteFineTuningRatingsModel> GetFittingRatingAsync();

        Task<bool> UpdateFittingRatingAsync(RemoteFineTuningRatingsModel remoteFineTuningRatingsModel);

        Task SendDeviceHistoryRecordsAsync(IHearingInstrument hi);

        // Summary:
        //     Occurs when the app is registered in the Cloud.
        event EventHandler AppRegisteredInCloud;

        CloudAvailabilityInfo CloudAvailability { get; }
    }
}
