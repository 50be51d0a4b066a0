/*
 * Runs a command that asks for confirmation, then deletes every favorite held by the favorite
 * manager. The constructor subscribes to changes in the manager's Favorites collection. Each add
 * or remove then raises CanExecuteChanged, and CanExecute returns true only while the manager
 * reports favorites. Execute shows a dialog whose Yes button runs the deletion and whose No button
 * carries no command.
 */
using System;
using Gandalf.Managers;
using Gandalf.ViewModels;
using Gandalf.ViewModels.EntryFlow.Elements;
using Resources;
using MvvmCross.Core.ViewModels;
using Common;

namespace Gandalf.Commands
{
    public class DeleteAllEditProgramNamesCommand : MvxViewModel, IMvxCommand
    {
        private readonly FavoriteManager FavoriteManager;

        public event EventHandler CanExecuteChanged;

        #region Constructor

        public DeleteAllEditProgramNamesCommand(FavoriteManager favoriteManager)
        {
            this.FavoriteManager = favoriteManager;
            // This subscription keeps the CanExecute result current as favorites are added or
            // removed.
            AttachToFavoriteManager();
        }

        #endregion
        private void AttachToFavoriteManager()
        {
            this.FavoriteManager.Favorites.CollectionChanged += FavoritesCollectionChanged;
        }

        private void FavoritesCollectionChanged(object sender, EventArgs e)
        {
            this.RaiseCanExecuteChanged();
        }
        #region IMvxCommand

        public void Execute()
        {
            this.ShowDialog();
        }

        public void Execute(object parameter)
        {
            this.Execute();
        }

        public bool CanExecute()
        {
            return this.FavoriteManager.HasFavorites();
        }

        public bool CanExecute(object parameter)
        {
            return CanExecute();
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion


        #region private helpers

        private void ShowDialog()
        {
            // An empty message is passed, so the dialog shows only the delete-all title and the
            // two buttons.
            ViewModels.DialogViewModel.ShowDialog(Strings.ProgOverviewButtonDeleteAllFavorites,string.Empty, GetDialogButtonList());
        }

        private void DeleteAllFavorites()
        {
            this.FavoriteManager.DeleteAllFavorites();
        }

        private System.Collections.Generic.List<ViewModels.DialogButtonViewModel> GetDialogButtonList()
        {
            
            // The No button has a null command, so choosing it deletes nothing. Both buttons pass
            // true as the third argument.
            var noButton = DialogViewModelInitArguments.CreateDefaultButton(
                Strings.ProgOverviewButtonDeleteAllOptionNo, null, true);
            
            var yesButton = DialogViewModelInitArguments.CreateDefaultButton(
                Strings.ProgOverviewButtonDeleteAllOptionYes,
                new MvxCommand(DeleteAllFavorites), true);

            // Buttons are listed No first, then Yes.
            return new System.Collections.Generic.List<ViewModels.DialogButtonViewModel>() { noButton, yesButton };
        }

        #endregion
    }
}
