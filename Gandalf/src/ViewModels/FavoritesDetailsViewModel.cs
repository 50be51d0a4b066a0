/*
 * Drives the screen for adding a new favorite or editing an existing one, chosen by the id passed
 * to Init. The constructor builds the commands and a save header; Init then loads or snapshots the
 * favorite, wraps it in a FavoriteViewModel and builds three collapsible sections (name, location,
 * summary), expanding the first. Save, cancel and delete all read that shared favoriteModel,
 * report the outcome to FavoriteTracker and close the screen. Save stays enabled only while the
 * favorite manager allows it and the name is valid; name errors are shown in the rename section's
 * label.
 */
using System;
using System.Collections.Generic;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Resources;
using System.Collections.ObjectModel;
using Gandalf.ViewModels.Favorites;
using System.Linq;
using Common.Tracking;
using System.Globalization;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Reconnect;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Help;

namespace Gandalf.ViewModels
{
    public class FavoritesDetailsViewModel : MvxViewModel
    {
        private readonly FavoriteManager FavoriteManager;
        private readonly ProgramManager ProgramManager;
        private FavoriteViewModel favoriteModel;
        private string HeaderSectionLabel;

        /// <summary>
        /// Set in Init and passed unchanged to every FavoriteTracker call, so each save, cancel and
        /// delete is reported with where the flow started.
        /// </summary>
        private bool trackingInitiatedFromOverview;
        /// <summary>
        /// True only when Init loaded an existing favorite; CanExecuteSaveCommand uses it to relax
        /// the add-status check for edits.
        /// </summary>
        private bool editingFavorite;

        /// <summary>
        /// Commands must exist before the header is built, because the header is wired to
        /// SaveCommand and CancelCommand. The title is left empty here and filled in by Init once
        /// the add-or-edit mode is known.
        /// </summary>
        public FavoritesDetailsViewModel()
        {
            FavoriteManager = Mvx.GetSingleton<FavoriteManager>();
            ProgramManager = Mvx.GetSingleton<ProgramManager>();
            // A different program selection can change what FavoriteManager.CanAddFavorite
            // reports, so the handler makes the view re-query Save's enabled state.
            ProgramManager.ProgramSelectionChanged += ProgramManagerProgramSelectionChanged;

            CancelCommand = new MvxCommand(DoCancelCommand);
            SaveCommand = new MvxCommand(DoSaveCommand, CanExecuteSaveCommand);
            DeleteCommand = new MvxCommand(DoDeleteCommand, CanExecuteDeleteCommand);
            ShowDeleteDialogCommand = new MvxCommand(DoShowDeleteDialog, CanExecuteDeleteCommand);
            ToggleExpandCommand = new MvxCommand<SectionHeaderViewModel>(ToggleExpand);

            PageBackgroundColor = SharedThemeManager.LightTheme.PageStyle.PageBackgroundColor;

            Header = HeaderViewModelFactory.CreateSaveHeader(string.Empty, ColorStyles.Light, SaveCommand, CancelCommand);
        }

        /// <summary>
        /// Must run before any command executes, since commands and error handling read
        /// favoriteModel and Sections, which stay null until here.
        /// </summary>
        public void Init(int favoriteId, bool fromOverview = false)
        {
            Favorite favorite = null;
            trackingInitiatedFromOverview = fromOverview;

            // An id of -1 means add mode: the favorite becomes a snapshot of the current state and
            // gets a generated name. Any other id loads the stored favorite, and only this path
            // adds a footer with a delete button.
            if (favoriteId != -1)     
            {
                favorite = FavoriteManager.GetFavorite(favoriteId);
                Header.Title.Text = Strings.FavoriteDetailsHeaderEditFavorite;
                HeaderSectionLabel = Strings.FavoriteDetailsEditLabelRename;
                Footer = FooterViewModelFactory.CreateFooter(ColorStyles.Light);
                Footer.AddButton("icon_delete_s", Strings.FavoriteDetailsEditButtonLabelDelete, ShowDeleteDialogCommand);
                editingFavorite = true;
            }
            else
            {
                favorite = FavoriteManager.CreateFavoriteSnapShotFromHI();
                Header.Title.Text = Strings.FavoriteDetailsHeaderAddFavorite;
                HeaderSectionLabel = Strings.FavoriteDetailsEditLabelName;
                favorite.FriendlyName = CreatePotentialFavoriteName();
                editingFavorite = false;
            }

            favoriteModel = new FavoriteViewModel(this, favorite);
            Sections = CreateSections();

            // Opens the first section, the rename section by the order in CreateSections, so the
            // name field is visible when the screen appears.
            if (Sections != null && Sections.Any())
            {
                var firstSection = Sections[0];
                if (firstSection != null)
                {
                    firstSection.IsExpand = true;

                    if (firstSection?.SectionHeaderViewModel?.Title != null)
                    {
                        firstSection.SectionHeaderViewModel.Title.IsExpanded = true;
                    }
                }
            }
        }

        /// <summary>
        /// The order here matters: DoUpdateErrorInfo assumes the first section is the rename
        /// section. Every header shares ToggleExpandCommand, which finds its section by header
        /// reference.
        /// </summary>
        private ObservableCollection<SectionViewModel> CreateSections()
        {
            var renameSection = new SectionViewModel
            {
                SectionHeaderViewModel = new SectionHeaderViewModel
                {
                    ToggleExpandCommand = ToggleExpandCommand
                },
                SectionContentViewModel = new SectionRenameViewModel(favoriteModel.Model)
                {
                    FavoriteViewModel = favoriteModel,
                    EditTextChangeCommand = new MvxCommand(CheckTextErrors)
                }
            };
            renameSection.SectionHeaderViewModel.Title.Text = HeaderSectionLabel;
            renameSection.SectionHeaderViewModel.Icon.IconName = "icon_edit_s";

            var locationSection = new SectionViewModel
            {
                SectionHeaderViewModel = new SectionHeaderViewModel
                {
                    ToggleExpandCommand = ToggleExpandCommand
                },
                SectionContentViewModel = new SectionLocationViewModel(favoriteModel)
            };
            locationSection.SectionHeaderViewModel.Title.Text = Strings.FavoriteDetailsLocationSectionHeader;
            locationSection.SectionHeaderViewModel.Icon.IconName = "icon_location_outline_s";

            var summarySection = new SectionViewModel
            {
                SectionHeaderViewModel = new SectionHeaderViewModel
                {
                    ToggleExpandCommand = ToggleExpandCommand
                },
                SectionContentViewModel = new SectionSummaryViewModel(favoriteModel.Model)
            };
            summarySection.SectionHeaderViewModel.Title.Text = Strings.FavoriteDetailsSummarySectionHeader;
            summarySection.SectionHeaderViewModel.Icon.IconName = "icon_finetune_s";

            var listSections = new ObservableCollection<SectionViewModel>
            {
                renameSection,
                locationSection,
                summarySection
            };

            return listSections;
        }

        private void ProgramManagerProgramSelectionChanged(object sender, EventArgs e)
        {
            SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Starts numbering one past the current favorite count and counts up until the name is
        /// unique. For example, with 3 favorites it tries "&lt;default&gt; 4", then
        /// "&lt;default&gt; 5" if 4 is taken, and so on.
        /// </summary>
        private string CreatePotentialFavoriteName()
        {
            var currentFavorites = FavoriteManager.Favorites;
            string friendlyName = string.Empty;
            int i = currentFavorites.Count;
            do
            {
                i += 1;
                friendlyName = string.Format("{0} {1}", Strings.FavoriteDetailsDefaultName, i);
            }
            while (FavoriteManager.IsFriendlyNameUnique(friendlyName) == false);

            return friendlyName;
        }

        /// <summary>
        /// Acts only when the tapped header is not already expanded and belongs to one of the
        /// sections; that section then ends up expanded.
        /// </summary>
        private void ToggleExpand(SectionHeaderViewModel headerVm)
        {
            if (headerVm == null)
                return;

            // Taken as a list before the tapped section is expanded, so it holds only the sections
            // that were open before this tap.
            var expandingListsWithout = Sections.Where(x => x.IsExpand).ToList();

            var expandingSection = Sections.FirstOrDefault(x => x.SectionHeaderViewModel == headerVm);
            if (!headerVm.IsExpand && expandingSection != null)
            {
                if (expandingListsWithout != null)
                    expandingListsWithout.Where(x => x.IsExpand).All(x => x.IsExpand = false);

                expandingSection.IsExpand = true;
            }
        }

        public ConnectionStatusViewModel ReconnectModel { get; private set; }

        public HeaderViewModel Header { get; set; }

        public FooterViewModel Footer { get; set; }

        public PelnoDor PageBackgroundColor { get; set; }

        public MvxCommand CancelCommand { get; private set; }

        public MvxCommand SaveCommand { get; private set; }

        public MvxCommand DeleteCommand { get; private set; }

        public MvxCommand ShowDeleteDialogCommand { get; private set; }

        public MvxCommand<SectionHeaderViewModel> ToggleExpandCommand { get; private set; }

        public ObservableCollection<SectionViewModel> Sections { get; set; }


        #region SAVE

        /// <summary>
        /// An InStreamerAndMixInActive status disables Save in both modes, while any other status
        /// short of IsPossible blocks only adding. An Id of 0 marks a favorite that is not stored
        /// yet, so it needs only a valid name. A stored favorite also needs unsaved changes, and
        /// its error display refreshes only once something has changed, so an untouched favorite
        /// shows no error.
        /// </summary>
        private bool CanExecuteSaveCommand()
        {
            bool ok;

            var favEnumStatus = FavoriteManager.CanAddFavorite();

            if (favEnumStatus == FavoriteManager.AddFavoriteEnumStatus.InStreamerAndMixInActive)
                return false;

            if (editingFavorite == false)
            {
                if (favEnumStatus != FavoriteManager.AddFavoriteEnumStatus.IsPossible)
                    return false;
            }

            if (favoriteModel.Model.Id == 0)
            {
                ok = favoriteModel.IsValidNameDuringEdit();
                DoUpdateErrorInfo(ok);
                return ok;
            }
            else
            {
                ok = favoriteModel.HasChanges() && favoriteModel.IsValidNameDuringEdit();
                if (favoriteModel.HasChanges())
                {
                    DoUpdateErrorInfo(ok);
                }
                    
                return ok;
            }
        }

        private void CheckTextErrors()
        {
            if (favoriteModel == null)
                return;

            DoUpdateErrorInfo(favoriteModel.IsValidNameDuringEdit());
        }

        /// <summary>
        /// Only the first matching message is shown, checked in this order: duplicate name, empty
        /// name, too short, too long. For example, an empty name that also duplicates another
        /// favorite shows the duplicate message. The error icon animates whenever overAllResult is
        /// false, whichever message is chosen.
        /// </summary>
        private void DoUpdateErrorInfo(bool overAllResult)
        {
            var sectionVm = Sections.FirstOrDefault().SectionContentViewModel as SectionRenameViewModel;
            var headerVm = Sections.FirstOrDefault().SectionHeaderViewModel;

            headerVm.DoAnimateErrorIcon = !overAllResult;

            if (favoriteModel.IsNameDuplicate())
                sectionVm.ErrorLabel.Text = Strings.FavoriteDetailsInfoSameNameError;
            else if (string.IsNullOrWhiteSpace(favoriteModel.Name))
                sectionVm.ErrorLabel.Text = Strings.FavoriteDetailsInfoEmptyNameError;
            else if (IsNameTooShort(favoriteModel.Name))
                sectionVm.ErrorLabel.Text = Strings.FavoriteDetailsInfoLengthNameErrorTooShort;
            else if (IsNameTooLong(favoriteModel.Name))
                sectionVm.ErrorLabel.Text = Strings.FavoriteDetailsInfoLengthNameErrorTooLong;
            else
                sectionVm.ErrorLabel.Text = " ";
        }

        /// <summary>
        /// Counts text elements, not chars, so a base letter with combining marks counts as one.
        /// The name is trimmed first, so "ab  " has length 2 and is too short.
        /// </summary>
        private bool IsNameTooShort(string Name)
        {
            int length = StringInfo.ParseCombiningCharacters(Name.Trim()).Count();
            return length < 3;
        }

        /// <summary>
        /// Counts text elements of the untrimmed name, so trailing spaces count: 9 letters and 2
        /// spaces give 11, which is too long.
        /// </summary>
        private bool IsNameTooLong(string Name)
        {
            int length = StringInfo.ParseCombiningCharacters(Name).Count();
            return length > 10;
        }

        private async void DoSaveCommand()
        {
            FavoriteMapLocationViewModel locationSection = null;

            // Only the single location section from CreateSections matches; the loop keeps the
            // last match found.
            foreach (var section in Sections.Where(x => x.SectionContentViewModel is SectionLocationViewModel).Select(x => x.SectionContentViewModel as SectionLocationViewModel))
            {
                locationSection = section.FavoriteMapLocationViewModel;
            }

            locationSection.Unhook(); // must be called before updating the model with latest selections
            locationSection.StoreCurrentGeoLocation();

            Favorite favorite;
            // A new favorite (Id 0) is added through the manager, and the awaited result is the
            // stored favorite. An existing one is updated in place and its own model is used.
            // Region monitoring then starts for whichever favorite resulted.
            if (favoriteModel.Model.Id == 0)
                favorite = await FavoriteManager.AddFavorite(favoriteModel.Model);
            else
            { 
                FavoriteManager.UpdateFavorite(favoriteModel.Model);
                favorite = favoriteModel.Model;
            }

            locationSection.StartMonitoringRegion(favorite);

            // Logged under FavoriteAdded with the action "Save"; cancel and delete reuse the same
            // call with different action text.
            FavoriteTracker.FavoriteAdded(favoriteModel.Model.ProgramEnvironmentId, favoriteModel.Model.ProgramIndex, "Save", favoriteModel.Model.FriendlyName, locationSection.FavoritesAutoUpdate.ToString(), favoriteModel.Model.LocationEnabled.ToString(), trackingInitiatedFromOverview);
            Close(this);
    }

        #endregion

        #region CANCEL
        private void DoCancelCommand()
        {
            Close(this);

            FavoriteTracker.FavoriteAdded(favoriteModel.Model.ProgramEnvironmentId, favoriteModel.Model.ProgramIndex, "Cancel", favoriteModel.Model.FriendlyName, "N/A", favoriteModel.Model.LocationEnabled.ToString(), trackingInitiatedFromOverview);

            // Each location section is unhooked on cancel as well, just as on save, so the map
            // view model stops its updates when the screen leaves.
            foreach (var section in Sections.Where(x => x.SectionContentViewModel is SectionLocationViewModel).Select(x => x.SectionContentViewModel as SectionLocationViewModel))
            {
                section.FavoriteMapLocationViewModel.Unhook();
            }
        }
        #endregion

        #region DELETE
        /// <summary>
        /// Only a stored favorite (Id not 0) is deleted and reported. The screen is not closed
        /// here; the delete dialog's completion handler does that.
        /// </summary>
        private void DoDeleteCommand()
        {
            var favManager = Mvx.GetSingleton<FavoriteManager>();
            if ((favoriteModel.Model.Id != 0))
            {
                favManager.DeleteFavorite(favoriteModel.Model);
                FavoriteTracker.FavoriteAdded(favoriteModel.Model.ProgramEnvironmentId, favoriteModel.Model.ProgramIndex, "Delete", favoriteModel.Model.FriendlyName, "N/A", favoriteModel.Model.LocationEnabled.ToString(), trackingInitiatedFromOverview);
            }
        }
        /// <summary>
        /// Shared by DeleteCommand and ShowDeleteDialogCommand, so neither is available while
        /// adding a new favorite.
        /// </summary>
        private bool CanExecuteDeleteCommand()
        {
            return (favoriteModel.Model.Id != 0);
        }

        /// <summary>
        /// The completion handler closes the screen whichever button was pressed. Deletion happens
        /// only through the Yes button's DeleteCommand.
        /// </summary>
        private void DoShowDeleteDialog()
        {
            DialogViewModel.ShowDialog(
                               Strings.FavoriteDetailsDeleteFavoriteAlertTitle,
                               Strings.FavoriteDetailsDeleteFavoriteAlertMessage,
                               CreateDialogButtons(), completionHandler: obj =>
                               {
                                   Close(this);
                               });
        }

        private List<DialogButtonViewModel> CreateDialogButtons()
        {
            // The Cancel button has no command, so pressing it only dismisses the dialog; the
            // final true argument is passed the same way for both buttons.
            var dialogCancleButton = DialogViewModelInitArguments.CreateDefaultButton(Strings.ResponseOptionsCancelCaption, null, true);
            var dialogDeleteButton = DialogViewModelInitArguments.CreateDefaultButton(Strings.ResponseOptionsYesCaption, DeleteCommand, true);
            var buttonList = new List<DialogButtonViewModel> { dialogCancleButton, dialogDeleteButton };
            return buttonList;
        }
        #endregion
    }
}
