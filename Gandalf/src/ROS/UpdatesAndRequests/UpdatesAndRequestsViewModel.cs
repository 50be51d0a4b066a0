/*
 * Builds the page that lists a hearing system's remote fine-tuning updates (RFTs), support
 * requests (RSRs) and pending request flows, split into open and closed items by the active
 * filter. On a full load, CreateItemsAsync checks that the hearing instruments are connected.
 * Outside demo mode it then fetches RFT data from the cloud, prunes and refreshes RftCache, and
 * syncs RSR data before building rows. GetSortedItems builds the rows from the caches alone, so
 * filter changes and UpdateItems rebuild the list without network calls. A footer restore button
 * is added or removed to match demo mode, the cached rollback info and whether the system is
 * bimodal.
 */
using System;
using MvvmCross.Core.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Common;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common.Pages;
using Resources;
using Gandalf.ROS.InstallRfx;
using Common.ErrorHandling;
using Cloud;
using HearingInstrumentInfo = Cloud.HearingInstrumentInfo;
using Gandalf.ViewModels.Common;
using Gandalf.ROS.Common;
using Model;

namespace Gandalf.ROS.UpdatesAndRequests
{
    public class UpdatesAndRequestsViewModel : RfxPageViewModel
    {
        private const string DebugPrefix = "#### UpdatesAndRequestsViewModel: ";
        /// <summary>
        /// Only the two static instances exist, because the constructor is private. IsClosed
        /// selects RFT and RSR rows by their closed flag, and RsrStates selects request flows by
        /// flow state.
        /// </summary>
        public class ItemFilter
        {
            public bool IsClosed;
            public RsrFlowState[] RsrStates;

            public static ItemFilter OpenFilter; 
            public static ItemFilter ClosedFilter;
            private ItemFilter() { }
            static ItemFilter()
            {
                OpenFilter = new ItemFilter();
                OpenFilter.IsClosed = false;                
                // The open view lists requests that are still being sent or have failed, and the
                // closed view lists only closed ones.
                OpenFilter.RsrStates = new RsrFlowState[] { RsrFlowState.Sent, RsrFlowState.Failed };                

                ClosedFilter = new ItemFilter();
                ClosedFilter.IsClosed = true;
                ClosedFilter.RsrStates = new RsrFlowState[] { RsrFlowState.Closed };
            }
        }

        private ItemFilter activeItemFilter = ItemFilter.OpenFilter;
        private ToolbarButtonViewModel restoreBtn = null;
        public event EventHandler ActiveItemFilterChanged;        
        public event EventHandler CountsChanged;
        /// <summary>
        /// Rebuilds the list from the caches without refreshing notification counts or the restore
        /// button.
        /// </summary>
        private void OnActiveItemFilterChanged()
        {
            ActiveItemFilterChanged.Raise(this);
            UpdateItems(false, false);
        }
        
        
        public UpdatesAndRequestsViewModel() : base()
        {
            // Registers this instance with RfxFlowManager as the current list page.
            RfxFlowManager.RfxListViewModel = this;
            UpdateRestoreButton();
            // The loading placeholder stays until the load finishes, and UpdateItems skips its
            // rebuild while the placeholder is still first in the list.
            ShowLoadingElements();
            WizardStatusViewModel.ShowView = false;
            Title = CreateTitle(Resources.Strings.RemoteOptimizationRFXListTitle);
            
            // Tracking
            global::Common.Tracking.NavigationTracker.Navigation("HIFittingSoftwareUpdates");

            ShrinkDeletButtonsCommand = new MvxCommand(ShrinkDeleteButtons);
        }

        /// <summary>
        /// Left empty so that the title set in the constructor is not overwritten.
        /// </summary>
        protected override void SetAutomaticTitle() {  }
        
        public ItemFilter ActiveItemFilter {
            get { return this.activeItemFilter; }
            // There is no equality check, so assigning the same filter again still raises both
            // events and rebuilds the list.
            set {
                this.activeItemFilter = value;
                RaisePropertyChanged(() => ActiveItemFilter);
                OnActiveItemFilterChanged();
            }
        }

        /// <summary>
        /// While this is true, UpdateItems returns early, so the cloud-unavailable page stays on
        /// screen until a full load succeeds.
        /// </summary>
        private bool CreateItemsFailed { get; set; }

        /// <summary>
        /// A failed load shows the cloud-unavailable page and stops later refreshes.
        /// </summary>
        protected override async Task<PageElementViewModel[]> CreateItemsAsync()
        {
            try
            {
                // Reset on each attempt so that a later successful load re-enables refreshes.
                CreateItemsFailed = false;
                return await CreateItemsAsync(CancellationToken.None);
            }
            catch (Exception)
            {
                CreateItemsFailed = true;
                return RosStylingHelper.CreateCloudUnavailableElements().ToArray();
            }
        }

        private async Task<PageElementViewModel[]> CreateItemsAsync(CancellationToken cancelToken)
        {
            var hm = await Singleton.Get<IHearingModel>();
            // Comparing with false means a null CurrentHearingSystem yields null and falls through
            // to the loading branches instead of this alert.
            if (hm.CurrentHearingSystem?.HearingSystemFullyConnected() == false)
            {
                IsDisplayingDialog = true;
                DialogViewModel.ShowDialog(Resources.Strings.ROSUpdatesAndRequestsAlertTitleNoConnectedHIs, Resources.Strings.ROSUpdatesAndRequestsAlertMessageNoConnectedHIs, dPlacement:DialogPlacement.NotSet, completionHandler: CreateDefaultDialogCompletionHandler());
                // Returns the no-data row without touching the network.
                return GetNoDataElements();
            }
            else if (!IsInDemoMode)
            {
                // The finally block clears this flag on success, on cancellation and on exceptions
                // alike.
                IsUsingNetwork = true;
                try {
                    CloudManager cm = await Singleton.Get<CloudManager>();
                    bool rosGlobalFlag = await cm.IsRemoteOptimizationServiceAvailableAsync();
                    // The exception is caught by the parameterless overload, which marks the load
                    // as failed and shows the cloud-unavailable elements.
                    if (!rosGlobalFlag)
                        throw new ROSUnavailableException();
                    List<RFXInfo> rftData = await cm.GetRFTDataItemsAsync();

                    // The parameterless overload passes CancellationToken.None, so from that path
                    // these checks never throw.
                    cancelToken.ThrowIfCancellationRequested();

                    // Removed not reported items
                    foreach (var rft in RftCache.Items.Where(x => x.RFTStatus == RFTStatus.NotifiedWithoutFile).ToArray())
                    {
                        // Only entries in NotifiedWithoutFile status are dropped when the cloud no
                        // longer returns their RFTID. Iterating over a ToArray snapshot lets
                        // entries be removed from the cache inside the loop.
                        if (!rftData.Any(x => x.RFTID == rft.RFXInfo.RFTID))
                        {
                            RftCache.Items.Remove(rft);
                        }
                    }

                    // Updates the cache with RFT data items
                    RftCache.Update(rftData.Select(x => new HIUpdateItemViewModel(x)));
                    // Persists the pruned and updated cache before RSR synchronization runs.
                    RftCache.Save();

                    cancelToken.ThrowIfCancellationRequested();

                    // Puts RSR data into cache
                    await ROSCacheHelper.SynchronizeRsrCount();

                    // The rows are built first, and notification counts are refreshed afterwards
                    // from the synchronized caches.
                    var result = GetSortedItems(ActiveItemFilter);
                    ROSCacheHelper.UpdateNotificationsCount();
                    CountsChanged.Raise(this);

                    return result;
                }
                finally {
                    IsUsingNetwork = false;
                }
            }
            else
            {
                // Demo mode shows only what is already cached.
                return GetSortedItems(ActiveItemFilter);
            }
        }

        private PageElementViewModel[] GetNoDataElements()
        {
            List<PageElementViewModel> result = new List<PageElementViewModel>();
            AddNoDataElement(ActiveItemFilter, result);
            return result.ToArray();
        }

        /// <summary>
        /// RFT rows come first and RSR or request rows follow. A non-empty list clears
        /// RsrFlowManager.RsrRequestFromEmptyRootViewModel, and an empty list gets a single no-data
        /// row instead.
        /// </summary>
        PageElementViewModel[] GetSortedItems(ItemFilter filter)
        {
            // First adds RFTs
            List<PageElementViewModel> result = new List<PageElementViewModel>();
            AddRftItems(filter, result);
            AddRsrItems(filter, result);

            // Added empty listing
            if (result.Count < 1)
            {
                AddNoDataElement(filter, result);
            }
            else
            {
                RsrFlowManager.RsrRequestFromEmptyRootViewModel = null;
            }           

            return result.ToArray();
        }

        void AddNoDataElement(ItemFilter filter, List<PageElementViewModel> result, bool? areHisConnected = null)
        {
            if (areHisConnected == null)
            {
                // When no connection state is passed in, it is read by blocking on the singleton
                // task, and a null hearing system counts as not connected.
                var hmTask = Singleton.Get<IHearingModel>();
                hmTask.Wait();
                areHisConnected = hmTask.Result.CurrentHearingSystem?.HearingSystemFullyConnected() ?? false;
            }
            // The filter decides whether the empty message is the closed or the open variant.
            NoUpdatesType noUpdatesType = filter.IsClosed ? NoUpdatesType.NoClosedUpdatesAndRequests : NoUpdatesType.NoOpenUpdatesAndRequests;
            result.Add(new NoUpdatesOrRequestsPageElementViewModel(this, noUpdatesType, areHisConnected ?? true));
        }

        void AddRftItems(ItemFilter filter, List<PageElementViewModel> result)
        {
            // AddHeader is called once for each RFT before its row.
            var rfts = RftCache.ActiveItems.Where(x => x.IsClosed == filter.IsClosed);
            foreach (var rft in rfts)
            {
                RosStylingHelper.AddHeader(result, Resources.Strings.RemoteOptimizationRFXCaptionSettings, true);
                var vm = new UpdateAndRequestPageElementViewModel(rft.RFXInfo, rft.IsNew);
                result.Add(vm);
            }
        }

        void AddRsrItems(ItemFilter filter, List<PageElementViewModel> result)
        {
            var tmpResults = new List<PageElementViewModel>();

            // Newest received RSRs are listed first.
            var rsrs = RsrCache.ActiveItems.Where(x => x.IsClosed == filter.IsClosed).OrderByDescending(x => x.RsrData?.ReceivedDate).ToList();
            foreach (var rsr in rsrs)
            {
                // Closed RsrViewModels are never displayed if a RftViewModel with the same Rsr Request id exists 
                if (!rsr.IsClosed || !RftCache.HasRftForRsr(rsr))
                {
                    var vm = new UpdateAndRequestPageElementViewModel(rsr);
                    tmpResults.Add(vm);
                }
            }

            // Removing RsrRequests that did not fail
            var rsrRequestFlows = RsrRequestCache.Items.Where(x => x.FlowState != RsrFlowState.Failed).ToArray(); //the rsrRequest state is written in the displayed text so no need to remove preemtively
            if (rsrRequestFlows.Length > 0)
            {
                foreach (var e in rsrRequestFlows)
                {
                    RsrRequestCache.Items.Remove(e);
                }
                RsrRequestCache.Save();
            }

            // Adding RSRRequests 
            var requests = RsrRequestCache.ActiveItems.Where(x => filter.RsrStates.Contains(x.FlowState));
            if (requests.Count() > 0)
            {
                foreach (var e in requests)
                {

                    var hIRowVm = new UpdateAndRequestPageElementViewModel(e);
                    tmpResults.Add(hIRowVm);
                }
            }

            

            // One Requests header covers all RSR and request rows, and nothing at all is added
            // when there are none.
            if (tmpResults.Count > 0)
            {
                RosStylingHelper.AddHeader(result, Resources.Strings.RemoteOptimizationRFXCaptionRequests, true);
                result.AddRange(tmpResults);
            }
        }

        /// <summary>
        /// This is a synchronous rebuild from the caches. It returns early after a failed load,
        /// while the loading placeholder is showing, or when the hearing system reports that it is
        /// not fully connected.
        /// </summary>
        public void UpdateItems(bool updateCount = true, bool updateRestoreButton = true)
        {
            if (CreateItemsFailed)
                return;

            if (Elements != null)
            {
                if (Elements.FirstOrDefault() is LoadingViewModel)
                    return;
            }

            // Blocks on the singleton task to get the hearing model.
            IHearingModel hm = Singleton.Get<IHearingModel>().Result;
            if (hm.CurrentHearingSystem?.HearingSystemFullyConnected() == false)
            {
                return;
            }

            ShowLoadingElements();
            if (updateRestoreButton)
                UpdateRestoreButton();
            // Replaces the loading placeholder with the rebuilt rows in the same call.
            Reload(GetSortedItems(ActiveItemFilter));
            if (updateCount)
            {
                ROSCacheHelper.UpdateNotificationsCount();
                CountsChanged.Raise(this);
            }
        }

        public override async Task LoadDataAsync()
        {
            // Ignores a call made while a load is already running, so the placeholder is not shown
            // twice.
            if (isLoadingData)
                return;

            ShowLoadingElements();
            await base.LoadDataAsync();
        }

        public int GetBadgeCount(ItemFilter filter)
        {
            // This builds the full list for the given filter, which also runs the request-cache
            // pruning in AddRsrItems. Only rows with ShowBadge set are counted, so headers and
            // no-data rows add nothing.
            var items = GetSortedItems(filter);
            return items.Count(x => x is UpdateAndRequestPageElementViewModel && (x as UpdateAndRequestPageElementViewModel).ShowBadge);
        }

        public void HandleRftInstallationCompleted()
        {
            Close(this);
        }

        /// <summary>
        /// This is async void, so callers such as the constructor and UpdateItems continue before
        /// it finishes. In demo mode the button is offered on any non-bimodal system. Otherwise it
        /// appears only when some registered instrument has cached rollback info whose LastFittedId
        /// matches the instrument's and whose AppliedPackage is None.
        /// </summary>
        async void UpdateRestoreButton() {
            IConnectionManager conMgr = await Singleton.Get<IConnectionManager>();
            if (IsInDemoMode)
            {
                // A null connection manager makes this comparison null, so no button is added.
                if (restoreBtn == null && conMgr?.HearingSystemDescriptor.IsBimodal == false)
                {
                    // The restoreBtn null check keeps repeated calls from adding a second button.
                    restoreBtn = CreateDynamicStartButton(() => typeof(RollbackViewModel), Alignment.Center, Resources.Strings.ROSGeneralRestoreActionButtonTitle);
                    Footer.AddButton(restoreBtn);
                }
                return;
            }

            foreach (var hiInfo in CloudManager.CurrentRegistrationInfo?.HearingInstrumentInfos ?? Enumerable.Empty<HearingInstrumentInfo>())
            {
                // Rollback info is looked up by the instrument's HIID string.
                RftRollBackInfo info = RftCache[hiInfo.HIIDAsString];
                if (info != null && info.LastFittedId.HasValue && info.LastFittedId.Value == hiInfo.LastFittedId &&
                    info.AppliedPackage == RftRollBackAppliedPackage.None)
                {                    
                    if (restoreBtn == null && conMgr?.HearingSystemDescriptor.IsBimodal == false)
                    {
                        restoreBtn = CreateDynamicStartButton(() => typeof(RollbackViewModel), Alignment.Center, Resources.Strings.ROSGeneralRestoreActionButtonTitle);
                        Footer.AddButton(restoreBtn);
                    }
                    
                    return;
                }
            }

            // Reached only when no instrument qualifies outside demo mode, so any existing button
            // is taken out of the footer.
            if (restoreBtn != null)
            {
                Footer.ButtonList.Remove(restoreBtn);
                restoreBtn = null;
            }
        }

        void ShowLoadingElements()
        {
            // Replaces the current rows with a single loading row carrying the details loading
            // message.
            Elements.Reload(new[] { new LoadingViewModel() { Message = Resources.Strings.RemoteOptimizationRFXDetailsLoadingMessage } });            
        }

        public IMvxCommand ShrinkDeletButtonsCommand { get; set; }

        /// <summary>
        /// Collapses every card whose delete button is expanded and leaves the other cards
        /// unchanged.
        /// </summary>
        void ShrinkDeleteButtons()
        {
            if (PageElements == null)
                return;

            foreach (var e in this.PageElements.Where((x)=> x is UpdateAndRequestPageElementViewModel))
            {
                var item = (e as UpdateAndRequestPageElementViewModel);
                if(item.CardDeleteState == UpdateAndRequestCardDeleteState.Expanded)
                    item.CardDeleteState = UpdateAndRequestCardDeleteState.Shrinked;           
            }
        }
    }
}
