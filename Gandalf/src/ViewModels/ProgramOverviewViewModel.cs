/*
 * Presents the hearing system's available programs grouped into manual, automatic, streamer and
 * favorite sections, marks which item each ear is running, and lets the user switch programs or,
 * in edit mode, open editors. Changes from ProgramManager and from each hearing instrument's
 * PropertyChanged end in ReflectState, which rebuilds the shown sections, re-marks the left and
 * right selection and refreshes the add-favorite command. Edit mode is one flag that swaps the
 * footer buttons, turns the theme from dark to light and makes taps open an editor instead of
 * changing the program. The constructor resolves the managers and builds the commands before the
 * buttons and sections that reference them.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Model;
using System.Linq;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Gandalf.Home.Program;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.Commands;
using Resources;

namespace Gandalf.ViewModels
{
    public class ProgramOverviewViewModel : Gandalf.ViewModels.Common.ThemedMvxViewModel
    {
        /// <summary>
        /// Parent view model; CloseProgramOverview hides this overview through its
        /// ProgramOverviewVisible flag.
        /// </summary>
        private HomeViewModel owner;
        private ProgramManager programManager;
        private FavoriteManager favoriteManager;
        private IHearingSystem currentHearingSystem;
        private bool isInEditMode;

        /// <summary>
        /// Holds only the sections that currently contain programs; ReflectAvailablePrograms clears
        /// and refills it, while the four section fields below keep every section model alive
        /// between refreshes.
        /// </summary>
        public ObservableCollection<ProgramSectionViewModel> Sections { get; set; } = new ObservableCollection<ProgramSectionViewModel>();
        private ProgramSectionViewModel manualSectionModel;
        private ProgramSectionViewModel autoSectionModel;
        private ProgramSectionViewModel streamerSectionModel;
        private ProgramSectionViewModel favoriteSectionModel;
        /// <summary>
        /// The collection whose CollectionChanged this view model is subscribed to, kept so the
        /// handler can be moved when the manager swaps in a new collection.
        /// </summary>
        private ObservableCollection<ProgramInformation> programInformations;

        public FavoritesViewModel FavoritesViewModel { get; private set; } = new FavoritesViewModel();

        /// <summary>
        /// Opens the favorite details for an int favorite id in edit mode; unlike the other
        /// commands it is a public field and has no can-execute check.
        /// </summary>
        public IMvxCommand EditFavoriteCommand;

        /// <summary>
        /// Placeholder items let ReflectSelectedItem clear the previous selection without null
        /// checks; afterwards these fields point at the section items found for the left and right
        /// program index.
        /// </summary>
        private ProgramItemViewModel leftSelectedProgram = new ProgramItemViewModel(ColorStyles.Dark);
        private ProgramItemViewModel rightSelectedProgram = new ProgramItemViewModel(ColorStyles.Dark);

        /// <summary>
        /// The footer shows two of these at a time: gotoEditMode and addFavorite in normal mode,
        /// exitEditMode and deleteFavorites in edit mode, swapped by the IsInEditMode setter.
        /// </summary>
        private ToolbarButtonViewModel gotoEditMode;
        private ToolbarButtonViewModel exitEditMode;
        private ToolbarButtonViewModel addFavorite;
        private ToolbarButtonViewModel deleteFavorites;

        public HeaderViewModel Header { get; set; }
        public FooterViewModel Footer { get; set; }
        public FrameBackground Background { get; set; }
        public IMvxCommand OnDeleteAllEditProgramNamesCommand { get; private set; }
        public IMvxCommand DeleteAllEditProgramNamesCommand { get; private set; }
        public IMvxCommand BeginEditProgramNamesCommand { get; private set; }
        public IMvxCommand CancelEditProgramNamesCommand { get; private set; }
        public IMvxCommand CloseEditProgramNamesCommand { get; private set; }
        public IMvxCommand AddFavoriteCommand { get; private set; }
        public IMvxCommand SelectProgramItemCommand { get; set; }

        /// <summary>
        /// Pushes the theme to header, background, footer and each section now shown; sections
        /// outside Sections get the style when ReflectSection adds them back.
        /// </summary>
        internal override void SetupColors()
        {
            base.SetupColors();
            Header.ColorStyle = ColorStyle;
            Background.ColorStyle = ColorStyle;
            Footer.ColorStyle = ColorStyle;
            foreach (var section in Sections)
                section.ColorStyle = ColorStyle;
        }

        /// <summary>
        /// Order matters: CreateActions needs favoriteManager, the toolbar buttons and sections
        /// need the commands, and ReflectState, which the hearing-system call can already trigger,
        /// needs the section models and footer. The explicit ReflectState covers a null hearing
        /// system, where the setter returns without refreshing.
        /// </summary>
        public ProgramOverviewViewModel(HomeViewModel owner)
        {
            this.owner = owner;
            AttachToProgramManager();
            favoriteManager = Mvx.GetSingleton<FavoriteManager>();
            CreateActions();
            CreateHeadersAndFooters();
            CreateSections();
            HearingSystemChangedListener(null, EventArgs.Empty);
            ReflectState();
        }

        private void AttachToProgramManager()
        {
            programManager = Mvx.GetSingleton<ProgramManager>();
            programManager.ProgramSelectionChanged += ProgramSelectionChangedListener;
            programManager.HearingSystemChanged += HearingSystemChangedListener;
            // AvailableProgramDefinitions may be null, so CollectionChanged is hooked only when a
            // collection exists; AvailableProgramCollectionChanged reports when the manager
            // replaces it.
            programInformations = programManager.AvailableProgramDefinitions;
            if (programInformations != null)
                programInformations.CollectionChanged += AvailableProgramDefinitionsCollectionChanged;
            programManager.AvailableProgramCollectionChanged += AvailableProgramCollectionChanged;
        }

        /// <summary>
        /// Moves the CollectionChanged handler from the old collection to the new one, so changes
        /// to a discarded collection no longer reach this view model, then refreshes everything.
        /// </summary>
        private void AvailableProgramCollectionChanged(object sender, EventArgs e)
        {
            if (programInformations != null)
                programInformations.CollectionChanged -= AvailableProgramDefinitionsCollectionChanged;
            programInformations = programManager.AvailableProgramDefinitions;
            if (programInformations != null)
                programInformations.CollectionChanged += AvailableProgramDefinitionsCollectionChanged;
            ReflectState();
        }

        /// <summary>
        /// A program switch can change both which items exist and which are marked, so both are
        /// rebuilt; the add-favorite can-execute is refreshed by UpdateFooter when
        /// ReflectSelectedItem gets that far.
        /// </summary>
        private void ProgramSelectionChangedListener(object sender, EventArgs e)
        {
            ReflectAvailablePrograms();
            ReflectSelectedItem();
        }

        private void HearingSystemChangedListener(object sender, EventArgs e)
        {
            // Goes through the CurrentHearingSystem setter, which re-hooks the instrument events
            // and refreshes only when the instance actually changes.
            CurrentHearingSystem = programManager.hearingSystem;
        }

        /// <summary>
        /// CurrentHearingSystem is cleared while programManager is still set, because the setter
        /// calls ReflectState, which reads programManager.
        /// </summary>
        private void DetachProgramManager()
        {
            if (programManager != null)
            {
                CurrentHearingSystem = null;
                programManager.AvailableProgramDefinitions.CollectionChanged -= AvailableProgramDefinitionsCollectionChanged;
                programManager.HearingSystemChanged -= HearingSystemChangedListener;
                programManager.ProgramSelectionChanged -= ProgramSelectionChangedListener;
                programManager = null;
            }
        }

        /// <summary>
        /// The can-execute checks read IsInEditMode, so the edit and done buttons are enabled in
        /// opposite modes.
        /// </summary>
        private void CreateActions()
        {
            DeleteAllEditProgramNamesCommand = new DeleteAllEditProgramNamesCommand(favoriteManager);
            BeginEditProgramNamesCommand = new MvxCommand(GotoEditMode, CanGotoEditMode);
            CancelEditProgramNamesCommand = new MvxCommand(ExitEditMode, CanExitEditMode);
            CloseEditProgramNamesCommand = new MvxCommand(Close, CanClose);
            SelectProgramItemCommand = new MvxCommand<ProgramItemViewModel>(SelectProgramItem, CanSelectProgramItem);
            AddFavoriteCommand = new CanAddFavoriteCommand(favoriteManager, true);
           
            EditFavoriteCommand = new MvxCommand<int>(ShowEditFavorite);
        }

        private void CreateHeadersAndFooters()
        {
            gotoEditMode = ButtonViewModelFactory.CreateToolbarButton("icon_edit_s", Resources.Strings.ProgOverviewButtonEdit, BeginEditProgramNamesCommand, ColorStyles.Dark, Alignment.Default);
            addFavorite =  ButtonViewModelFactory.CreateToolbarButton("icon_plus_s", Resources.Strings.ProgOverviewButtonAdd, AddFavoriteCommand, ColorStyles.Dark, Alignment.Default);
            exitEditMode = ButtonViewModelFactory.CreateToolbarButton("icon_dot_check_default_s", Resources.Strings.ProgOverviewButtonDone, CancelEditProgramNamesCommand, ColorStyles.Light, Alignment.Default);
            deleteFavorites = ButtonViewModelFactory.CreateToolbarButton("icon_delete_s", Resources.Strings.ProgOverviewButtonDeleteAll, DeleteAllEditProgramNamesCommand, ColorStyles.Light, Alignment.Default);
            // The header gets just this close button, so index 0 below is that button; its label
            // is empty and its icon is set afterwards.
            Header = HeaderViewModelFactory.CreateHeader(Resources.Strings.ProgOverviewHeaderTitle, ColorStyles.Dark).AddButton("", new MvxCommand(CloseProgramOverview), Alignment.Right);
            Header.ButtonList[0].Icon.IconName = "icon_close_m";
            Background = new FrameBackground(ColorStyles.Dark);
            // The footer starts in the normal-mode layout, with edit at index 0 and add at index
            // 1, the slot UpdateFooter relabels.
            Footer = FooterViewModelFactory.CreateFooter(ColorStyles.Dark).AddButton(gotoEditMode).AddButton(addFavorite);
            ColorStyle = ColorStyles.Dark;
        }

        private void CreateSections()
        {
            CreateSection(Resources.Strings.ProgOverviewSectionHeaderPrograms, ref manualSectionModel);
            CreateSection(Resources.Strings.ProgOverviewSectionHeaderAuto1, ref autoSectionModel);
            CreateSection(Resources.Strings.ProgOverviewSectionHeaderStreamers, ref streamerSectionModel);
            CreateSection(Resources.Strings.ProgOverviewSectionHeaderFavorites, ref favoriteSectionModel);
        }

        /// <summary>
        /// The ref parameter lets one helper fill any of the four section fields; an existing model
        /// is left untouched, so a second call keeps the same instance.
        /// </summary>
        private void CreateSection(string title, ref ProgramSectionViewModel model)
        {
            if (model == null)
            {
                model = new ProgramSectionViewModel();
                model.Header.Text = title;
                model.SelectProgramItemCommand = SelectProgramItemCommand;
                model.ColorStyle = ColorStyle;
            }
        }

        /// <summary>
        /// Stops early in edit mode, without program definitions or without a connected instrument.
        /// Otherwise it clears both previous items, then scans every section for the items matching
        /// the programs at AvailableIndexLeft and AvailableIndexRight; when several sections match,
        /// the last one scanned wins. An index beyond the list gives null from ElementAtOrDefault
        /// and leaves that side unmarked.
        /// </summary>
        private void ReflectSelectedItem()
        {
            if (programManager.AvailableProgramDefinitions == null)
                return;

            if (IsInEditMode)
                return;

            if (CurrentHearingSystem == null || CurrentHearingSystem.AnyConnectedHearingInstruments() == false)
                return;

            leftSelectedProgram.Selected = false;
            rightSelectedProgram.Selected = false;
            leftSelectedProgram.SideVisible = false;
            rightSelectedProgram.SideVisible = false;

            leftSelectedProgram.ReflectEnabledState();
            rightSelectedProgram.ReflectEnabledState();

            foreach (var section in Sections)
            {
                var programInformation = programManager.AvailableProgramDefinitions.ElementAtOrDefault(programManager.AvailableIndexLeft);
                if (programInformation != null)
                {
                    var newSelectedProgramViewModel = GetNewSelectedViewModel(section, programInformation);
                    if (newSelectedProgramViewModel != null)
                    {
                        leftSelectedProgram = newSelectedProgramViewModel;
                        leftSelectedProgram.Selected = true;
                        leftSelectedProgram.ReflectEnabledState();
                    }
                }
                programInformation = programManager.AvailableProgramDefinitions.ElementAtOrDefault(programManager.AvailableIndexRight);
                if (programInformation != null)
                {
                    var newSelectedProgramViewModel = GetNewSelectedViewModel(section, programInformation);
                    if (newSelectedProgramViewModel != null)
                    {
                        rightSelectedProgram = newSelectedProgramViewModel;
                        rightSelectedProgram.Selected = true;
                        rightSelectedProgram.ReflectEnabledState();
                    }
                }
            }

            // Reference comparison: when both ears run the same ProgramInformation, e.g. left and
            // right index both 2, the side letters are hidden; with indices 2 and 3 each item
            // shows its left or right letter.
            if (leftSelectedProgram.ProgramInformation != rightSelectedProgram.ProgramInformation)
            {
                leftSelectedProgram.SideLabel = Resources.Strings.ProgramItemTopLeftLetter;
                rightSelectedProgram.SideLabel = Resources.Strings.ProgramItemTopRightLetter;
                leftSelectedProgram.SideVisible = true;
                rightSelectedProgram.SideVisible = true;
            }
            else
            {
                leftSelectedProgram.SideVisible = false;
                rightSelectedProgram.SideVisible = false;
            }

            UpdateFooter();
        }

        /// <summary>
        /// With an active favorite the add slot turns into a save action with a check icon;
        /// otherwise it offers adding. The can-execute is re-raised so the button's enablement
        /// follows the new state.
        /// </summary>
        private void UpdateFooter()
        {
            if (programManager.Favorite != null && !IsInEditMode)
            {
                Footer.ButtonList[1].Label.Text = Resources.Strings.FavoriteDetailsButtonSave;
                Footer.ButtonList[1].Icon.IconName = "icon_check_s";
            }
            else
            {
                Footer.ButtonList[1].Label.Text = Resources.Strings.ProgOverviewButtonAdd;
                Footer.ButtonList[1].Icon.IconName = "icon_plus_s";
            }

            AddFavoriteCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Matches on program index and, for a favorite, also on favorite id, so a plain program
        /// never highlights a favorite item that shares its index. Example: index 1 with favorite
        /// id 7 matches only an item with index 1 and favorite 7; index 1 without a favorite
        /// matches only an item with index 1 and no favorite.
        /// </summary>
        private ProgramItemViewModel GetNewSelectedViewModel(ProgramSectionViewModel section, ProgramInformation programInformation)
        {
            if (programInformation.Favorite != null)
            {
                return section.Programs.FirstOrDefault(x => x.ProgramInformation != null && x.ProgramInformation.Index == programInformation.Index
                                                       && x.ProgramInformation.Favorite != null && x.ProgramInformation.Favorite.Id == programInformation.Favorite.Id);
            }
            else
                return section.Programs.FirstOrDefault(x => x.ProgramInformation != null && x.ProgramInformation.Index == programInformation.Index
                                                       && x.ProgramInformation.Favorite == null);
        }
        /// <summary>
        /// In edit mode every item is tappable, so programs that cannot be selected can still be
        /// opened for editing.
        /// </summary>
        private bool CanSelectProgramItem(ProgramItemViewModel selectedProgram)
        {
            return IsInEditMode || selectedProgram.CanSelectProgram();
        }

        /// <summary>
        /// In edit mode a tap opens an editor: auto programs get a refusal dialog, favorites open
        /// their details by id, and any other program opens EditProgramViewModel by index.
        /// Otherwise the change is tracked, the selection is re-marked and the manager switches the
        /// program.
        /// </summary>
        private void SelectProgramItem(ProgramItemViewModel newSelectedProgram)
        {
            if (IsInEditMode)
            {
                if (programManager.IsAutoProgram(newSelectedProgram.ProgramInformation))
                    DialogViewModel.ShowDialog("Cannot edit autoprogram", "It is not possible to edit/rename an autoprogram.");
                else if (!programManager.IsFavorite(newSelectedProgram.ProgramInformation))
                    ShowViewModel<EditProgramViewModel>(new { programIndex = newSelectedProgram.ProgramInformation.Index });
                else
                {
                    int favoriteId = newSelectedProgram.ProgramInformation.Favorite.Id;
                    ShowViewModel<FavoritesDetailsViewModel>(new { favoriteId = favoriteId, isEditMode = true });
                }
            }
            else
            {
                global::Common.Tracking.ProgramTracker.ChangedProgram(newSelectedProgram.ProgramInformation.Index,
                    newSelectedProgram.ProgramInformation.EnvironmentId, "Overview", programManager.IsInFavorite, "SmartPhone");
                ReflectSelectedItem();
                programManager.DidUISelectPreset = true;
                programManager.ChangeSelectedProgram(newSelectedProgram.ProgramInformation, true);
            }
        }

        private void ShowDefaultProgramOverview()
        {
            IsInEditMode = false;
        }

        private void ShowEditProgramOverview()
        {
            IsInEditMode = true;
        }

        /// <summary>
        /// Leaving edit mode on close means the overview opens again in its normal dark layout.
        /// </summary>
        private void CloseProgramOverview()
        {
            owner.ProgramOverviewVisible = false;
            IsInEditMode = false;
        }

        /// <summary>
        /// Any add, remove or replace in the definitions triggers a full refresh.
        /// </summary>
        private void AvailableProgramDefinitionsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ReflectState();
        }

        /// <summary>
        /// Sections are rebuilt first so ReflectSelectedItem searches the current items; the
        /// can-execute raise runs even when ReflectSelectedItem stops early.
        /// </summary>
        private void ReflectState()
        {
            ReflectAvailablePrograms();
            ReflectSelectedItem();
            AddFavoriteCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Clearing and re-adding in a fixed order keeps the sections in manual, auto, streamer,
        /// favorite order and drops any section that has become empty.
        /// </summary>
        private void ReflectAvailablePrograms()
        {
            Sections.Clear();
            ReflectSection(manualSectionModel, programManager.IsManualProgram);
            ReflectSection(autoSectionModel, programManager.IsAutoProgram);
            ReflectSection(streamerSectionModel, programManager.IsStreamerProgram);
            ReflectSection(favoriteSectionModel, programManager.IsFavorite);
        }

        /// <summary>
        /// The section refills itself from the predicate and the edit flag; it is shown only when
        /// it holds at least one program, and the Contains check keeps it from being added twice.
        /// </summary>
        private void ReflectSection(ProgramSectionViewModel programSection, Func<ProgramInformation, bool> query)
        {
            programSection.ReflectSection(query, IsInEditMode);
            if (programSection.Programs.Count > 0 && !Sections.Contains(programSection))
            {
                Sections.Add(programSection);
                programSection.ColorStyle = ColorStyle;
            }
        }

        /// <summary>
        /// SetProperty returns true only on a real change, so the footer swap runs once per
        /// transition. Entering edit mode clears the selection marks, switches to the light theme
        /// and rebuilds the sections with the edit flag; ReflectSelectedItem then stops early, so
        /// the marks stay cleared until edit mode ends.
        /// </summary>
        public bool IsInEditMode
        {
            get { return isInEditMode; }
            set
            {
                if (SetProperty(ref isInEditMode, value))
                {
                    if (value)
                        Footer.ReplaceButton(addFavorite, deleteFavorites).ReplaceButton(gotoEditMode, exitEditMode);
                    else
                        Footer.ReplaceButton(deleteFavorites, addFavorite).ReplaceButton(exitEditMode, gotoEditMode);

                    leftSelectedProgram.Selected = !isInEditMode;
                    rightSelectedProgram.Selected = !isInEditMode;
                    ColorStyle = value ? ColorStyles.Light : ColorStyles.Dark;
                    ReflectState();
                }
            }
        }

        /// <summary>
        /// Pending refresh work collected from instrument events; each bit is cleared when its
        /// refresh runs.
        /// </summary>
        private DirtyFlag toDo;

        /// <summary>
        /// Equal instances return at once; otherwise the handlers move from the old instance's
        /// HILeft and HIRight to the new one's, either side may be missing, and ReflectState runs,
        /// also when the new value is null.
        /// </summary>
        private IHearingSystem CurrentHearingSystem
        {
            get { return currentHearingSystem; }
            set
            {
                if (currentHearingSystem == value)
                    return;
                if (currentHearingSystem != null)
                {
                    if (currentHearingSystem.HILeft != null) currentHearingSystem.HILeft.PropertyChanged -= CurrentHearingSystem_HI_PropertyChanged;
                    if (currentHearingSystem.HIRight != null) currentHearingSystem.HIRight.PropertyChanged -= CurrentHearingSystem_HI_PropertyChanged;
                }
                currentHearingSystem = value;
                // The new value may be null, for example after a disconnect.
                if (currentHearingSystem != null && currentHearingSystem.HILeft != null) currentHearingSystem.HILeft.PropertyChanged += CurrentHearingSystem_HI_PropertyChanged;
                if (currentHearingSystem != null && currentHearingSystem.HIRight != null) currentHearingSystem.HIRight.PropertyChanged += CurrentHearingSystem_HI_PropertyChanged;

                ReflectState();
            }
        }

        /// <summary>
        /// Classifies the change: SelectedProgramIndex needs only the selection,
        /// AvailableProgramsVersion, State and MixInState need a full refresh, and anything else
        /// only the can-execute refresh. Task.Yield lets the handler return to the raiser before
        /// any work runs, so events that arrive meanwhile just add bits.
        /// </summary>
        private async void CurrentHearingSystem_HI_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedProgramIndex")
                toDo = toDo | DirtyFlag.SelectedProgram;
            else if (e.PropertyName == "AvailableProgramsVersion"
                    || e.PropertyName == "State"
                    || e.PropertyName == "MixInState")
                toDo = toDo | DirtyFlag.Full;
            else
                toDo = toDo | DirtyFlag.ResetCanExecuteChanged;

            await Task.Yield(); 

            if (toDo.HasFlag(DirtyFlag.Full))
            {
                toDo &= ~(DirtyFlag.Full | DirtyFlag.SelectedProgram | DirtyFlag.ResetCanExecuteChanged);
                ReflectState();
            }
            if (toDo.HasFlag(DirtyFlag.SelectedProgram))
            {
                toDo &= ~DirtyFlag.SelectedProgram;
                ReflectSelectedItem();
            }
            if (toDo.HasFlag(DirtyFlag.ResetCanExecuteChanged))
            {
                toDo &= ~(DirtyFlag.ResetCanExecuteChanged);
                AddFavoriteCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The edit-mode commands come in pairs that are enabled in opposite modes; Close is always
        /// enabled and only leaves edit mode.
        /// </summary>
        private bool CanGotoEditMode() { return !IsInEditMode; }
        private void GotoEditMode() { IsInEditMode = true; }

        private bool CanExitEditMode() { return  IsInEditMode; }
        private void ExitEditMode() { IsInEditMode = false; }

        private bool CanClose() { return true; }
        private void Close() { IsInEditMode = false; }

        private void ShowEditFavorite(int favoriteId)
        {
            ShowViewModel<FavoritesDetailsViewModel>(new { favoriteId = favoriteId, isEditMode = true });
        }
    }
}
