/*
 * Reads and updates the user's fitting rating through the cloud manager, with a demo mode that
 * bypasses the cloud. RemindAnotherTime and StopReminding fetch the current rating and send it
 * back with a new status; SubmitFittingRating marks the given rating Completed, sends it and
 * raises FittingRatingSubmitted on success. CanRateFitting decides from the fetched status whether
 * rating is still open.
 */
using System;
using System.Threading.Tasks;
using Cloud;
using ReSound.XPlatform.CloudAgentMobile.Models;
using ReSound.XPlatform.CloudCommonData.Models;
using Model;
using ReSound.XPlatform.CloudCommonData;
using Common;

namespace Gandalf.ViewModels.FittingRating
{
    public class FittingRatingRepository : IFittingRatingRepository
    {
        private readonly ICloudManager CloudManager;
        private readonly IHearingModel HearingModel;

        public FittingRatingRepository(CloudManager cloudManager, IHearingModel hearingModel)
        {
            CloudManager = cloudManager;
            HearingModel = hearingModel;
        }

        public event EventHandler FittingRatingSubmitted;

        /// <summary>
        /// Sets the status of the rating to "waiting for user response" and sends the update to the cloud.
        /// </summary>
        public async Task RemindAnotherTime()
        {
            // In demo mode nothing is fetched or sent, and a missing rating is ignored without
            // error.
            if (HearingModel.DemoMode) return;
            var fittingRating = await GetFittingRating();
            if (fittingRating == null) return;

            fittingRating.Status = RFTRatingsStatus.WaitingForUserResponse;
            await CloudManager.UpdateFittingRatingAsync(fittingRating);
        }

        /// <summary> 
        /// Sets the status of the rating to Dismissed and sends the update to the cloud.
        /// </summary>
        public async Task StopReminding()
        {
            if (HearingModel.DemoMode) return;
            var fittingRating = await GetFittingRating();
            if (fittingRating == null) return;

            fittingRating.Status = RFTRatingsStatus.Dismissed;
            await CloudManager.UpdateFittingRatingAsync(fittingRating);
        }

        public async Task<bool> SubmitFittingRating(RemoteFineTuningRatingsModel remoteFineTuningRatingsModel)
        {
            // Demo mode simulates a one-second upload, marks the model Completed and reports
            // success without raising FittingRatingSubmitted.
            if (HearingModel.DemoMode)
            {
                 await Task.Delay(1000);
                remoteFineTuningRatingsModel.Status = RFTRatingsStatus.Completed;
                return true; 
            }

            remoteFineTuningRatingsModel.Status = RFTRatingsStatus.Completed;
            var result = await CloudManager.UpdateFittingRatingAsync(remoteFineTuningRatingsModel);

            if (result) FittingRatingSubmitted.Raise(this, EventArgs.Empty);
            
            return result;
        }

        public async Task<bool> CanRateFitting()
        {

            var fittingRating = await GetFittingRating();
            if (fittingRating == null) return false;

            // Any status except Completed and NotInterested allows rating; a null rating returns
            // false.
            return fittingRating.Status != RFTRatingsStatus.Completed && fittingRating.Status != RFTRatingsStatus.NotInterested;

        }

        public async Task<RemoteFineTuningRatingsModel> GetFittingRating()
        {
            // Demo mode returns a new empty model after a one-second delay, so callers get a
            // non-null rating there.
            if (HearingModel.DemoMode)
            {
                await Task.Delay(1000);
                return new RemoteFineTuningRatingsModel();
            }

            return await CloudManager.GetFittingRatingAsync();

        }
    }
}
