using System;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Gandalf.ViewModels.FittingRating
{
    /// <summary>
    /// Shared navigation state for the rating flow. Every subpage reads and writes it, so it must
    /// be the same instance across the flow.
    /// </summary>
    public interface IFittingRatingNavigationManager
    {
        Type CurrentPage { get; }
        RemoteFineTuningRatingsModel CurrentRating { get; set; }
        SubmitStateEnum SubmitStateEnum { get; set; }
        event EventHandler ChoiceSelected;
        void GoToNextState();
        void ResetState();
        string Caller { get; set; }
    }
}
