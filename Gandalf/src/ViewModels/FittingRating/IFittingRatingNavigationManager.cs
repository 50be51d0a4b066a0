/*
 * Defines the shared state of the rating flow (current page, rating, submit state, caller) plus
 * GoToNextState, ResetState and the event announcing each move.
 */
using System;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Gandalf.ViewModels.FittingRating
{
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
