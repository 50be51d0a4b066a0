/*
 * Builds the guiding-tips archive. Nudges from the nudging manager's functional and motivational
 * lists are filtered into NudgeMessages, then grouped by GuidingTipGroup into a menu of header
 * groups with one item per nudge. The constructor wires the lists and the hearing-system events
 * and fills NudgeMessages, but Menu stays an empty MenuViewModel until InitMenu runs UpdateMenu.
 * After that, list changes, hearing-system swaps, configuration changes and changes to an
 * instrument's SatisfyActivated rebuild the messages and the menu, while cloud availability and
 * demo mode changes rebuild the menu. Selecting an item hands its nudge back to the nudging
 * manager and switches the main view to its first page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Cloud;
using Common.Tracking;
using Gandalf.Classes;
using Gandalf.Nudging;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Persistence;
using Resources;

namespace Gandalf.ViewModels.Nudging
{
    /// <summary>
    /// Nudging Archive View Model
    /// </summary>
    public class NudgingArchiveViewModel : MvxViewModel
    {
        #region private variables
        /// <summary>
        /// Mirrors the satisfy state of the hearing instruments; while it is true, nudges with
        /// Satisfy equal to 1 are left out of the archive.
        /// </summary>
        private bool satisfyActivated = false;
        private Gandalf.Nudging.NudgingManager nudgingManager;
        private IPersistenceManager persistenceManager;
        /// <summary>
        /// Static, so it is shared by every instance: once the first-time dialog has been shown,
        /// the command's can-execute check stays false for the life of the process.
        /// </summary>
        private static int count = 0;
        private IHearingModel hearingModel;
        private Helpers.IFeatureFilterHelper filterHelper;
        /// <summary>
        /// Set by SetSatisfy to the instrument with the best available state in the current system.
        /// </summary>
        private IHearingInstrument bestHi;
        /// <summary>
        /// The hearing system whose events are currently attached;
        /// OnHearingSystemConfigurationChanged reads it.
        /// </summary>
        private IHearingSystem _hearingSystem;
        private string _Title;
        #endregion

        #region Commands
        /// <summary>
        /// Gets the on first time archive command.
        /// </summary>
        public MvxCommand OnFirstTimeArchiveCommand { get; private set; }

        /// <summary>
        /// Gets the on item clicked command.
        /// </summary>
        public MvxCommand<MenuItemNudgeViewModel> OnItemClickedCommand { get; private set; }
        #endregion

        #region public properties
        public bool SatisfyActivated
        {
            get { return satisfyActivated; }
            set
            {
                satisfyActivated = value;
                RaisePropertyChanged(() => SatisfyActivated);
            }
        }
        public Common.HeaderViewModel HeaderControl{ get; set; }
        public ObservableCollection<NudgeInformation> FuncList{ get; set;}
        public ObservableCollection<NudgeInformation> MotivList{ get; set;}

        private string GetHeader(GuidingTipGroup category)
        {
            // Groups not listed below get an empty header.
            string header = "";
            switch(category)
            {
                case GuidingTipGroup.Program:
                    header = Strings.GuidingTipsHeader1;
                break;
                case GuidingTipGroup.QuickButtons:
                    header = Strings.GuidingTipsHeader2;
                break;
                case GuidingTipGroup.SoundEnhancer:
                    header = Strings.GuidingTipsHeader3;
                break;
                case GuidingTipGroup.MyMenu:
                    header = Strings.GuidingTipsHeader4;
                break;
                case GuidingTipGroup.GeneralHIInfo:
                    header = Strings.GuidingTipsHeader5;
                break;
            }
            return header;
        }

        /// <summary>
        /// Gets or sets title.
        /// </summary>
        public string Title
        {
            get { return _Title; }
            // The first assignment only stores the value, without notifying; later assignments
            // notify only when the text differs. For example, the constructor's assignment raises
            // nothing, and setting the same text again is ignored.
            set { if (this._Title == null) { this._Title = value; } else { if (!this._Title.Equals(value)) { this._Title = value; this.RaisePropertyChanged("Title"); } } }
        }

        /// <summary>
        /// Gets the menu view model.
        /// </summary>
        public MenuViewModel Menu
        {
            get { return menu; }
        }

        public NudgingLevel NudgingLevel
        {
            get
            {
                // Read from user settings on each access and cast from the stored integer; the
                // value is not cached.
                return (NudgingLevel)persistenceManager.GetUserSettingAsInt("settings.nudging.level");
            }
        }
            
        public MainViewModel main{get;set;}
        #endregion

        #region private properties

        /// <summary>
        /// Initialized before the constructor body runs, so Menu is non-null but has no groups
        /// until UpdateMenu replaces it.
        /// </summary>
        private MenuViewModel menu = new MenuViewModel();
        #endregion
        #region Property Collections
        /// <summary>
        /// Gets the list of nudge messages list.
        /// </summary>
        public ObservableCollection<NudgingArchiveMessageViewModel> NudgeMessages { get; set; } = new ObservableCollection<NudgingArchiveMessageViewModel>();

        /// <summary>
        /// Gets the group list.
        /// </summary>
        public ObservableCollection<MenuItemGroupViewModel> Groups { get; set; } = new ObservableCollection<MenuItemGroupViewModel>();
        #endregion
        /// <summary>
        /// Initializes a new instance of the NudgingArchiveViewModel
        /// </summary>
        /// <param name="persistenceManager">persistence manager.</param>
        /// <param name="hearingModel">hearing model.</param>
        /// <param name="nudgingManager">nudging manager.</param>
        /// <param name="filterHelper">feature filter helper.</param>
        public NudgingArchiveViewModel( IPersistenceManager persistenceManager,
                                        IHearingModel hearingModel,
                                        NudgingManager nudgingManager,
                                        Helpers.IFeatureFilterHelper filterHelper)
        {
            //injected
            this.persistenceManager = persistenceManager;
            this.hearingModel = hearingModel;
            this.nudgingManager = nudgingManager;
            this.filterHelper = filterHelper;

            //listen for hearing instruments configuration and state changes   
            hearingModel.CurrentHearingSystemChanged += OnCurrentHearingSystemChanged;
            // Attaching here lets later changes to the instruments and configuration reach this
            // view model.
            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
            // Must run before SetupNudgeArchive, whose filter reads SatisfyActivated.
            SetSatisfy(hearingModel.CurrentHearingSystem);

            Title = Strings.MyMenuNudgingTipsText;

            HeaderControl = Common.Factories.HeaderViewModelFactory.CreateHeader(Title, ColorStyles.Light).AddButton(string.Empty, new MvxCommand(GoBack), Alignment.Left);
            // Gives the first button in the header's button list the back-arrow icon.
            HeaderControl.ButtonList.FirstOrDefault().Icon.IconName = "icon_arrow_back_m";

            // The can-execute check reads the static counter.
            OnFirstTimeArchiveCommand = new MvxCommand(OnFirstTimeArchive, OnFirstTimeArchiveCanExecute);
            // Item taps go to Close(MenuItemNudgeViewModel), which shows the tapped nudge.
            OnItemClickedCommand = new MvxCommand<MenuItemNudgeViewModel>(Close);
            // The manager's collections are used as they are, not copied, so changes the manager
            // makes to them raise the CollectionChanged handlers attached below.
            FuncList = nudgingManager.nudgefunctionalinfo;
            MotivList = nudgingManager.nudgemotivationallinfo;
            //loops and populates nudge messages
            SetupNudgeArchive(FuncList);
            SetupNudgeArchive(MotivList);

            //set up the collection change callback methods
            FuncList.CollectionChanged += FuncList_CollectionChanged;
            // Both lists share one handler; a Reset from either list rebuilds the archive from
            // both.
            MotivList.CollectionChanged += FuncList_CollectionChanged;

            NavigationTracker.Navigation("GuidingTips");
        }
        #region satisify
        private void SetSatisfy(IHearingSystem hearingSystem)
        {
            // For a paired hearing system, the hearing instrument with the best available state is determined
            bestHi = hearingSystem.GetHearingInstrumentWithBestAvailableState();
            // When the best instrument is not in use, SatisfyActivated is forced to true, which
            // hides nudges with Satisfy equal to 1.
            if (bestHi.IsInUse)
            {
                SatisfyActivated = bestHi.SatisfyActivated;
            }
            else
            {
                SatisfyActivated = true;
            }
        }
        #endregion
        /// <summary>
        /// Navigate back to settings page from nudge archive
        /// </summary>
        private void GoBack()
        {
            // Passing this resolves to the inherited Close overload that closes this view model,
            // not to the Close defined for menu items below.
            Close(this);
        }

        public async Task InitMenu()
        {
            var cm = await global::Common.Singleton.Get<Cloud.CloudManager>();
            // Each call to InitMenu adds these handlers, and each event then rebuilds the whole
            // menu.
            cm.CloudAvailabilityChanged += async (object sender, EventArgs e) =>
            {
                await UpdateMenu();
            };

            DemoModeHelper.IsInDemoModeChanged += async (object sender, EventArgs e) =>
            {
                await UpdateMenu();
            };

            await UpdateMenu();
        }

        private async Task UpdateMenu()
        {
            // Replaces the menu instance rather than editing it, so the notification below is what
            // makes bindings pick up the new groups.
            menu = await CreateRootMenu();
            RaisePropertyChanged("Menu");
        }

        public void Init()
        {
           
        }

        /// <summary>
        /// Adds the configured and featured nudges of the list to the archive
        /// </summary>
        /// <param name="list">List.</param>
        private void SetupNudgeArchive(ObservableCollection<NudgeInformation> list)
        {
            // Skips nudges that are not configured, and those with Satisfy equal to 1 while
            // SatisfyActivated is true; of the rest, only featured ones are added. For example, a
            // configured, featured nudge with Satisfy 1 is added only while SatisfyActivated is
            // false. Messages are appended without clearing, so the rebuild paths clear
            // NudgeMessages first.
            foreach (NudgeInformation item in list)
            {
                if((SatisfyActivated && item.Satisfy == 1) || !item.Configured)
                {
                    continue;
                }
                if (filterHelper.IsItemFeatured(item))
                {
                    // The header label text is looked up by NudgeKeyHeader in the current string
                    // culture.
                    NudgeMessages.Add(new NudgingArchiveMessageViewModel(){ NudgeInfo = item, NudingHeader = new Common.LabelViewModel(){ Text = Strings.ResourceManager.GetString(item.NudgeKeyHeader, Strings.Culture) } });
                }
            }
        }

        #region ROOT MENU
        private async Task<MenuViewModel> CreateRootMenu()
        {
            MenuViewModel menu = new MenuViewModel();

            menu.Groups = await GenerateHeaderCells();

            return menu;
        }

        /// <summary>
        /// Generates the groups list.
        /// </summary>
        /// <returns>The groups list.</returns>
        private async Task<ObservableCollection<MenuItemGroupViewModel>> GenerateHeaderCells()
        {
            var list = new ObservableCollection<MenuItemGroupViewModel>();

            var possibleHeaders = new List<GuidingTipGroup>();
            // If cloud is disabled in the checker data, cloud content is hidden; in demo mode, all
            // of it is shown; otherwise the cloud manager's current availability is used.
            CloudAvailabilityInfo cloudAvailability = CloudAvailabilityInfo.Unknown;

            if (HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.CloudDisabled)
            {
                cloudAvailability = CloudAvailabilityInfo.Hidden;
            }            
            else if (DemoModeHelper.IsInDemoMode)
            {
                cloudAvailability = CloudAvailabilityInfo.All;
            }
            else
            {
                var cloudManager = await global::Common.Singleton.Get<CloudManager>();
                cloudAvailability = cloudManager.CloudAvailability;
            }

            foreach (NudgingArchiveMessageViewModel nudgeMessage in NudgeMessages)
            {
                // Headers keep the order in which their group first appears in NudgeMessages, with
                // no duplicates, and MyMenu is left out while cloud availability is hidden. For
                // example, groups SoundEnhancer, Program, SoundEnhancer, MyMenu with hidden
                // availability give the headers SoundEnhancer and Program.
                if (!possibleHeaders.Contains(nudgeMessage.NudgeInfo.GuidingTipGroup) && ((nudgeMessage.NudgeInfo.GuidingTipGroup != GuidingTipGroup.MyMenu) || (nudgeMessage.NudgeInfo.GuidingTipGroup == GuidingTipGroup.MyMenu && cloudAvailability.IsHidden == false)))
                {
                    possibleHeaders.Add(nudgeMessage.NudgeInfo.GuidingTipGroup);
                }
            }

            foreach (GuidingTipGroup header in possibleHeaders)
            {
                // Each header's group gets only the items from its own group, built from
                // NudgeMessages.
                list.Add(new MenuItemGroupViewModel() { HeaderText = this.GetHeader(header), Items = GenerateItemCells(header, cloudAvailability) });
            }

            return list;
        }

        private ObservableCollection<MenuSimpleItemViewModel> GenerateItemCells(GuidingTipGroup headerIndex, CloudAvailabilityInfo rosStatus)
        {
            var list = new ObservableCollection<MenuSimpleItemViewModel>();

            foreach (NudgingArchiveMessageViewModel nudgeMessage in NudgeMessages)
            {
                // Items keep the order they have in NudgeMessages.
                if (headerIndex == nudgeMessage.NudgeInfo.GuidingTipGroup)
                {
                    list.Add(NudgeItem(nudgeMessage.NudgeInfo));
                }
            }

            return list;
        }

        private MenuItemNudgeViewModel NudgeItem(NudgeInformation item)
        {
            // The item text uses the same localized header key as the archive message, and
            // NudingItem carries the nudge so that Close can show it.
            return new MenuItemNudgeViewModel(typeof(NudgingArchiveViewModel), Parameters.ViewModel)
            { Text = Strings.ResourceManager.GetString(item.NudgeKeyHeader, Strings.Culture), NudingItem = item };
        }
        #endregion
        #region callbacks
        /// <summary>
        /// Keeps the archive messages in step with the nudge lists
        /// </summary>
        private async void FuncList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add, Remove and Reset change the archive; other actions leave it as it is.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Added items get the same configured, featured and satisfy checks that
                    // SetupNudgeArchive applies.
                    foreach (NudgeInformation item in e.NewItems)
                    {
                        if ((SatisfyActivated && item.Satisfy == 1) || !item.Configured || !filterHelper.IsItemFeatured(item))
                        {
                            continue;
                        }
                        NudgeMessages.Add(new NudgingArchiveMessageViewModel(){ NudgeInfo = item, NudingHeader = new Common.LabelViewModel(){ Text = Strings.ResourceManager.GetString(item.NudgeKeyHeader, Strings.Culture) } });
                    }
                    await UpdateMenu();
                break;
                case NotifyCollectionChangedAction.Remove:
                    // Removes the archive message that holds each removed item.
                    foreach (NudgeInformation item in e.OldItems)
                    {
                        // Only the first message holding the removed item is removed.
                        var message = NudgeMessages.FirstOrDefault(m => m.NudgeInfo == item);
                        if (message != null)
                        {
                            NudgeMessages.Remove(message);
                        }
                    }
                    await UpdateMenu();
                break;
                case NotifyCollectionChangedAction.Reset:
                    // Rebuilds the archive from both lists, so messages from the other list are kept.
                    NudgeMessages.Clear();
                    SetupNudgeArchive(FuncList);
                    SetupNudgeArchive(MotivList);
                    await UpdateMenu();
                break;
            }
        }

        /// <summary>
        /// Raises the first time archive event. Shows first time dialog
        /// </summary>
        private void OnFirstTimeArchive()
        {
            var button = DialogViewModelInitArguments.CreateDefaultButton(Strings.NudgingArchiveDialogConfirm); //ok button
            DialogViewModel.ShowDialog(Strings.NudgingArchiveDialogHeader, Strings.NudgingArchiveDialogText, new[] { button });
            // Incremented after the dialog is shown, so OnFirstTimeArchiveCanExecute returns false
            // from then on.
            count++;
        }

        /// <summary>
        /// On first time archive can execute. Can be executed if and only if its the first time archive visit
        /// </summary>
        /// <returns><c>true</c>, if first time archive can execute, <c>false</c> otherwise.</returns>
        private bool OnFirstTimeArchiveCanExecute()
        {
            return count == 0;
        }

        /// <summary>
        /// Shows the selected nudge from the archive and selects the first page of the main view
        /// </summary>
        public void Close(MenuItemNudgeViewModel selectedItem)
        {
            //show nudge item from archive
            nudgingManager.ShowFromArchiveNudgeItem(selectedItem.NudingItem, true);
            // Once the nudge is handed to the manager, the main view is switched to its first page
            // if a state handler is registered.
            var nudgest = Mvx.GetSingleton<NudgingStateManager>();
            if (nudgest.StateChangedHandler != null)
            {
                MainViewModel mvm = nudgest.StateChangedHandler.StateViewModel as MainViewModel;
                mvm.SelectedIndex = 0;
            }

        }

        private async void OnCurrentHearingSystemChanged(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
        {
            // Detaching first stops events from the old system before the new one is attached;
            // SetSatisfy then reads the new system before the archive is rebuilt.
            DetachFromHearingSystem(oldHearingSystem);
            AttachToHearingSystem(newHearingSystem);
            SetSatisfy(newHearingSystem);
            await ResetNugingMessages();
        }

        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            _hearingSystem = newHearingSystem;
            _hearingSystem.HILeft.PropertyChanged += OnHearingModelPropertyChanged;
            _hearingSystem.HIRight.PropertyChanged += OnHearingModelPropertyChanged;
            _hearingSystem.HearingSystemConfigurationChanged += OnHearingSystemConfigurationChanged;
        }

        private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            oldHearingSystem.HILeft.PropertyChanged -= OnHearingModelPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= OnHearingModelPropertyChanged;
            oldHearingSystem.HearingSystemConfigurationChanged -= OnHearingSystemConfigurationChanged;
        }

        private async void OnHearingSystemConfigurationChanged(HearingSystemConfiguration hearingSystemConfiguration)
        {
            // A None configuration leaves the satisfy state and the archive unchanged.
            if (hearingSystemConfiguration != HearingSystemConfiguration.None)
            {
                SetSatisfy(_hearingSystem);
                await ResetNugingMessages();
            }
        }

        private async void OnHearingModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IHearingInstrument hi = sender as IHearingInstrument;

            #region satisfy
            // Only SatisfyActivated changes matter here. The value is taken from whichever
            // instrument raised the event, not from the best instrument, and the archive is
            // rebuilt only when that value differs from the current state.
            if (e.PropertyName == global::Common.PropertyUtility.GetPropertyName(() => hi.SatisfyActivated))
            {
                if (SatisfyActivated != hi.SatisfyActivated)
                {
                    SatisfyActivated = hi.SatisfyActivated;
                    await ResetNugingMessages();
                }
            }
            #endregion
        }

        /// <summary>
        /// Clears and refills NudgeMessages from the manager's current functional and motivational
        /// messages, using the same filter as at construction, then rebuilds the menu so its groups
        /// match.
        /// </summary>
        private async Task ResetNugingMessages()
        {
            // Clear the collection
            NudgeMessages.Clear();

            SetupNudgeArchive(nudgingManager.GetFunctionalNudgingMessages());

            SetupNudgeArchive(nudgingManager.GetMotivationalNudgingMessages());

            await UpdateMenu();
        }
        #endregion
    }
}
