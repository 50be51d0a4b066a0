using System;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Gandalf.ViewModels.FittingRating
{
    public interface IFittingRatingNavigationManager
    {
        event EventHandler ChoiceSelected;
        Type CurrentPage { get; }
        void GoToNextState();
        /// <summary>
        /// Holds the rating being built while the pages step through it.
        /// </summary>
        RemoteFineTuningRatingsModel CurrentRating { get; set; }
        SubmitStateEnum SubmitStateEnum { get; set; }
        void ResetState();
        string Caller { get; set; }
    }
}
