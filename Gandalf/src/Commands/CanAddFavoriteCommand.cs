/*
 * Runs the command that adds a favorite or refreshes the current one from the hearing aids' live
 * settings. Execute first blocks the action with a dialog when either aid has mix-in audio while a
 * streaming program is selected. Otherwise, a favorite already on the program manager is
 * overwritten in place and CanExecuteChanged is raised. With no favorite, the favorite manager's
 * status either shows an error dialog or opens the favorite details page. CanExecute reads the
 * program manager singleton on every call, and RaiseCanExecuteChanged prompts bindings to ask
 * again.
 */
using System;
using Common;
using Gandalf.ViewModels;
using Resources;
using Gandalf.Managers.CallManager;
using Gandalf.ViewModels.EntryFlow.Elements;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;

namespace Gandalf.Commands
{
    public class CanAddFavoriteCommand : MvxViewModel, IMvxCommand
    {
        private FavoriteManager _favoriteManager;
        /// <summary>
        /// Passed unchanged to the details page as its fromOverview navigation argument.
        /// </summary>
        private bool _fromOverview;
        public event EventHandler CanExecuteChanged;
        public CanAddFavoriteCommand(FavoriteManager favoriteManager, bool fromOverview)
        {
            _favoriteManager = favoriteManager;
            _fromOverview = fromOverview;
        }

        #region relay command impl
        public bool CanExecute (object parameter)
        {
            return CanExecute();
        }

        public void Execute (object parameter)
        {
            Execute();
        }
        public void RaiseCanExecuteChanged ()
        {
            CanExecuteChanged.Raise(this, EventArgs.Empty);
        }
        #endregion

        public void Execute()
        {
            ProgramManager programManager = Mvx.GetSingleton<ProgramManager>();
            // The mix-in state of each aid is read, so either aid's mix-in state takes part
            // in this check.
            var state = programManager.hearingSystem.HILeft.MixInState;
            var state1 = programManager.hearingSystem.HIRight.MixInState;

            // Blocking needs both conditions: at least one aid not in NoMixIn, and a streaming
            // program selected. For example, left NoMixIn and right mixing in during streaming
            // shows the dialog.
            if ((state != HIMixInState.NoMixIn || state1 != HIMixInState.NoMixIn) &&
                programManager.GetCurrentSelectedProgram().IsStreamingProgram)
            {
                var callManager = Mvx.GetSingleton<ICallManager>();
                // The title is fixed and only the body varies: the phone-call text while a call is
                // active, the audio-streaming text otherwise.
                DialogViewModel.ShowDialog(title: Strings.FavoriteDetailsLocationNotAvailableTitle, message:
                                callManager.IsInCall ? Strings.FavoriteDetailsAddNotAvailablePhoneCallBody : Strings.FavoriteDetailsAddNotAvailableAudioStreamingBody,
                                dPlacement: DialogPlacement.NotSet, orientation: GNOrientation.Horizontal);
            }
            else
            {
                FavoriteManager.AddFavoriteEnumStatus result;

                Favorite favorite = Mvx.GetSingleton<ProgramManager>().Favorite;
                // A non-null favorite is overwritten with the aids' current settings instead of a
                // new one being created. Raising CanExecuteChanged afterwards lets bound controls
                // re-query CanExecute.
                if (favorite != null)
                {
                    _favoriteManager.UpdateFavoriteBasedOnCurrentHISettings(favorite);
                    RaiseCanExecuteChanged();
                }
                else
                {
                    result = _favoriteManager.CanAddFavorite();
                    // Auto program, DAI, not connected and two different programs all show the
                    // same generic error. Maximum exceeded gets its own message, and any other
                    // status does nothing.
                    if (result == FavoriteManager.AddFavoriteEnumStatus.InAutoProgram)
                    {
                        DialogViewModel.ShowDialog(title: Strings.ProgramOverviewTitleAddFavorite, message: Strings.ProgramOverviewMessageAddFavoriteError,
                            dPlacement: DialogPlacement.NotSet, orientation: GNOrientation.Horizontal);
                    }
                    else if (result == FavoriteManager.AddFavoriteEnumStatus.InDAI)
                    {
                        DialogViewModel.ShowDialog(title: Strings.ProgramOverviewTitleAddFavorite, message: Strings.ProgramOverviewMessageAddFavoriteError,
                            dPlacement: DialogPlacement.NotSet, orientation: GNOrientation.Horizontal);
                    }
                    else if (result == FavoriteManager.AddFavoriteEnumStatus.IsNotConnectedToHI)
                    {
                        DialogViewModel.ShowDialog(title: Strings.ProgramOverviewTitleAddFavorite, message: Strings.ProgramOverviewMessageAddFavoriteError,
                            dPlacement: DialogPlacement.NotSet, orientation: GNOrientation.Horizontal);
                    }
                    else if (result == FavoriteManager.AddFavoriteEnumStatus.TwoDifferentPrograms)
                    {
                        DialogViewModel.ShowDialog(title: Strings.ProgramOverviewTitleAddFavorite, message: Strings.ProgramOverviewMessageAddFavoriteError,
                            dPlacement: DialogPlacement.NotSet, orientation: GNOrientation.Horizontal);
                    }
                    else if (result == FavoriteManager.AddFavoriteEnumStatus.MaximumNumberExceeded)
                    {
                        DialogViewModel.ShowDialog(title: Strings.ProgramOverviewTitleAddFavorite, message: Strings.ProgramOverviewMessageMaxExceed,
                            dPlacement: DialogPlacement.NotSet, orientation: GNOrientation.Horizontal);
                     }
                    else if (result == FavoriteManager.AddFavoriteEnumStatus.IsPossible)
                    {
                        // The favoriteId of -1 is passed because no favorite exists yet.
                        ShowViewModel<FavoritesDetailsViewModel>(new { favoriteId = -1, fromOverview = _fromOverview });
                    }
                }
            }
        }

        /// <summary>
        /// Outside a favorite the command is always enabled. Inside one it is enabled only when the
        /// aids are connected and differ from the favorite; for example, in a favorite with the
        /// aids disconnected it returns false.
        /// </summary>
        public bool CanExecute()
        {
            ProgramManager programManager = Mvx.GetSingleton<ProgramManager>();
            if (programManager.IsInFavorite)
            {
                if (programManager.IsHIsConnected)
                {
                    return programManager.HasHIChangedFromFavorite();
                }
                return false;
            }

            return true;
        }
    }
}
