/*
 * Async repository contract for fitting ratings: checks eligibility, fetches and submits a rating
 * model, handles reminders and exposes a submission event.
 */
using System.Threading.Tasks;
using System;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Gandalf.ViewModels.FittingRating
{
	public interface IFittingRatingRepository
	{
		event EventHandler FittingRatingSubmitted;
		Task RemindAnotherTime ();
		Task StopReminding ();
		Task<bool> SubmitFittingRating (RemoteFineTuningRatingsModel remoteFineTuningRatingsModel);
        Task<bool> CanRateFitting();
        Task<RemoteFineTuningRatingsModel> GetFittingRating();
    }
}
