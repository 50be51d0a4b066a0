/*
 * Hosts a page's element view models in one flat observable list and tracks which of them
 * currently block navigation, refreshing the can-execute state of footer and toolbar buttons
 * whenever that changes. LoadDataAsync asks the subclass for elements through CreateItemsAsync,
 * then Reload tears down the current list and sets up the new element tree. Setting up an element
 * subscribes to its blocking and child events, and those events feed back into the blocking set
 * and the flat list. OnNavigationBlockedChanged re-evaluates the footer's navigation buttons and
 * raises NavigationBlockedChanged. When a NavigationStrategy is assigned, it replaces the
 * blocking-set count as the answer to NavigationBlocked.
 */
using Common;
using Gandalf.Classes;
using Gandalf.NavigationFlow;
using Gandalf.ViewModels.Common.Factories;
using MvvmCross.Platform;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading.Tasks;
using MvvmCross.Core.ViewModels;
using System.Collections;

namespace Gandalf.ViewModels.Common.Pages
{

    public abstract class PageViewModelBase : MvxViewModel, IPageElementOwner, IDisposable
    {

        protected abstract ObservableCollection<PageElementViewModel> Elements { get; }
        /// <summary>
        /// The explicit interface member forwards to the subclass's collection, which is a separate
        /// collection from PageElements below.
        /// </summary>
        ObservableCollection<PageElementViewModel> IPageElementOwner.Elements => Elements;

        /// <summary>
        /// Raised when a scroll-related property changes, so that listeners can re-check their
        /// button state.
        /// </summary>
        public event EventHandler EvaluateButton;
        protected abstract Task<PageElementViewModel[]> CreateItemsAsync();

        /// <summary>
        /// The flat list of every set-up element, with each element's children placed directly
        /// after it.
        /// </summary>
        private ObservableCollection<PageElementViewModel> pages = new ObservableCollection<PageElementViewModel>();
        /// <summary>
        /// Holds the elements whose BlocksNavigation was true when they were set up or when they
        /// last reported a change. Its count decides NavigationBlocked whenever no strategy is
        /// assigned.
        /// </summary>
        private HashSet<PageElementViewModel> blockingItems = new HashSet<PageElementViewModel>();
        public ObservableCollection<ToolbarButtonViewModel> Buttons { get; private set; } = new ObservableCollection<ToolbarButtonViewModel>();

        protected PageViewModelBase()
        {
            // Buttons are added to the collection later, so this subscription refreshes each new
            // button's command state as it arrives.
            Buttons.CollectionChanged += Buttons_CollectionChanged;

            // This is a static event that keeps a reference to the page until Dispose unsubscribes
            // it.
            DemoModeHelper.IsInDemoModeChanged += DemoModeHelper_IsInDemoModeChanged;
            Footer = FooterViewModelFactory.CreateFooter(ColorStyles.Light);
            RaisePropertyChanged("IsInDemoMode");

        }


        #region NavigationBlocked

        public event EventHandler NavigationBlockedChanged;
        public event EventHandler DataLoaded;
        protected void OnDataLoaded() => DataLoaded.Raise(this);

        protected event EventHandler IsDisplayingDialogChanged;

        protected void OnIsDisplayingDialogChanged() => IsDisplayingDialogChanged.Raise(this);

        protected virtual void OnNavigationBlockedWillChange()
        {
            // do nothing
        }

        private bool blocksNavigationUpdating = false;

        /// <summary>
        /// The flag stops re-entry: if the hook or any listener triggers another change while this
        /// runs, the nested call returns at once and is not broadcast separately.
        /// </summary>
        protected void OnNavigationBlockedChanged()
        {
            if (blocksNavigationUpdating) return;

            try
            {
                blocksNavigationUpdating = true;
                OnNavigationBlockedWillChange();
                ReEvaluateNavigationCommands();
                NavigationBlockedChanged.Raise(this);
            }
            finally
            {
                // Resetting the flag in finally means a throwing listener cannot leave the page
                // permanently muted.
                blocksNavigationUpdating = false;
            }
        }

        /// <summary>
        /// For example, with no strategy and two blocking elements in the set, this returns true.
        /// An assigned strategy makes the set irrelevant to the answer.
        /// </summary>
        public virtual bool NavigationBlocked => NavigationStrategy != null ? NavigationStrategy.IsNavigationBlocked() : blockingItems.Count > 0;


        public LabelViewModel Title { get; protected set; }

        private bool isBusy = false;
        /// <summary>
        /// Refreshes the Click commands of the toolbar Buttons, presumably because their
        /// can-execute depends on IsBusy. Buttons without a command are skipped.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                RaisePropertyChanged("IsBusy");
                foreach (var button in Buttons)
                {
                    if (button.Click != null)
                        button.Click.RaiseCanExecuteChanged();
                }
            }
        }
        private bool isUsingNetwork = false;
        public bool IsUsingNetwork
        {
            get { return isUsingNetwork; }
            set
            {
                isUsingNetwork = value;
                RaisePropertyChanged("IsUsingNetwork");
            }
        }

        public bool IsInDemoMode => DemoModeHelper.IsInDemoMode;

        private bool _isScrollAtBottom = false;

        public bool IsScrollAtBottom
        {

            get { return _isScrollAtBottom; }
            set
            {
                // SetProperty returns true only on an actual change, so repeated identical scroll
                // reports do not re-evaluate the footer buttons.
                if (SetProperty(ref _isScrollAtBottom, value))
                {
                    foreach (var button in Footer.ButtonList)
                    {
                        if (button.Click != null)
                            button.Click.RaiseCanExecuteChanged();
                    }
                    if (null != EvaluateButton)
                        EvaluateButton.Raise(this);

                }

            }
        }

        public bool AskForConsent { get; set; }

        private bool _isScrollNecesarry = true;

        public bool IsScrollNecesarry
        {
            get { return _isScrollNecesarry; }
            set
            {
                // This mirrors IsScrollAtBottom: only a real change refreshes the footer buttons
                // and raises EvaluateButton.
                if (SetProperty(ref _isScrollNecesarry, value))
                {
                    foreach (var button in Footer.ButtonList)
                    {
                        if (button.Click != null)
                            button.Click.RaiseCanExecuteChanged();
                    }
                    if (null != EvaluateButton)
                        EvaluateButton.Raise(this);

                }

            }
        }

        public FooterViewModel Footer { get; set; }

        public ObservableCollection<PageElementViewModel> PageElements
        {
            get { return pages; }
            // Replacing the list does not re-subscribe or tear down any elements; only the
            // property notification is raised.
            protected set
            {
                pages = value;
                RaisePropertyChanged("PageElements");
            }
        }

        public int IndexOfElement(PageElementViewModel element)
        {
            return pages.IndexOf(element);
        }

        public int PageCount => pages.Count;

        protected INavigationBlockedStrategy NavigationStrategy { get; set; }
        #endregion

        public WizardStatusViewModel Header { get; protected set; }
        public WizardStatusViewModel WizardStatusViewModel { get; set; }

        public bool HidesBackNavigation { get; set; }
        public bool ShowSpinnerOnLastButton { get; set; }

        bool isDisplayingDialog = false;
        public bool IsDisplayingDialog
        {
            get { return isDisplayingDialog; }
            protected set
            {
                isDisplayingDialog = value;
                OnIsDisplayingDialogChanged();
            }
        }


        public bool IsOnScreen { get; set; }

        /// <summary>
        /// Works recursively through every level of ChildElements, so a whole tree ends up
        /// flattened into pages in depth-first order.
        /// </summary>
        protected void AddElements(IEnumerable<PageElementViewModel> elements)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            // Comparing the set size before and after means only an actual change in blocking
            // membership triggers OnNavigationBlockedChanged. Each recursion level makes its own
            // comparison.
            int oldCount = blockingItems.Count;

            foreach (PageElementViewModel element in elements)
            {
                SetupElement(element);
                AddElements(element.ChildElements);
            }
            if (oldCount != blockingItems.Count)
                OnNavigationBlockedChanged();
        }

        /// <summary>
        /// Subscribes to the child's events, records it if it blocks, sets its Page to this page
        /// and appends it to the end of the flat list.
        /// </summary>
        protected virtual void SetupElement(PageElementViewModel child)
        {
            child.BlocksNavigationChanged += Child_BlocksNavigationChanged;
            child.ChildAdded += Child_ChildAdded;
            child.ChildRemoved += Child_ChildRemoved;

            if (child.BlocksNavigation)
            {
                blockingItems.Add(child);
            }

            child.Page = this;
            pages.Add(child);
        }




        /// <summary>
        /// Iterating over a snapshot keeps the loop valid while TearDownElement removes entries
        /// from pages. That matters when the caller passes pages itself.
        /// </summary>
        protected void RemoveElements(IEnumerable<PageElementViewModel> elements)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            foreach (PageElementViewModel element in elements.ToArray())
            {
                TearDownElement(element);
                RemoveElements(element.ChildElements);
            }
        }

        /// <summary>
        /// Unsubscribes the same three handlers that SetupElement attached and clears the Page
        /// back-reference. It returns whether the child was actually present in pages.
        /// </summary>
        protected virtual bool TearDownElement(PageElementViewModel child)
        {
            child.BlocksNavigationChanged -= Child_BlocksNavigationChanged;
            child.ChildAdded -= Child_ChildAdded;
            child.ChildRemoved -= Child_ChildRemoved;

            child.Page = null;
            var didRemove = pages.Remove(child);
            // The element is only removed from the blocking set if it reports blocking at this
            // moment. Removal from the set never raises OnNavigationBlockedChanged.
            if (child.BlocksNavigation) blockingItems.Remove(child);
            return didRemove;
        }


        /// <summary>
        /// Lets the subclass react first, then unhooks the wizard status from the singleton flow
        /// manager's step events before the page closes.
        /// </summary>
        protected virtual void CancelFlow()
        {
            NavigationWillOccur();
            if (WizardStatusViewModel != null)
            {
                var autoNavigationFlowManager = Mvx.GetSingleton<INavigationFlowManager>() as AutoNavigationFlowManager;
                autoNavigationFlowManager.CurrentStepChanged -= WizardStatusViewModel.OnCurrentStepChanged;
            }
            Close(this);
        }

        protected volatile bool isLoadingData = false;
        public virtual async Task LoadDataAsync()
        {
            // A second call made while one load is still running returns immediately, without
            // loading the elements again.
            if (isLoadingData) return;
            isLoadingData = true;

            try
            {
                var elements = await CreateItemsAsync();

                this.Reload(elements);
            }
            finally
            {
                // Everything in the finally block runs even when CreateItemsAsync or Reload
                // throws. The flag is cleared, the hook runs and DataLoaded is raised before the
                // exception propagates to the caller.
                isLoadingData = false;
                OnItemsCreated();
                OnDataLoaded();
            }
        }

        protected virtual void OnItemsCreated()
        {

        }

        /// <summary>
        /// Clears every current element and then sets up the new ones. The unconditional
        /// re-evaluation at the end covers the case where the blocking count happens to come out
        /// the same, because AddElements signals nothing in that case.
        /// </summary>
        public void Reload(IEnumerable<PageElementViewModel> elements)
        {
            RemoveElements(pages.ToArray());
            AddElements(elements);
            ReEvaluateNavigationCommands();
        }

        protected LabelViewModel CreateTitle(string title)
        {
            return new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.Title,
                Text = title
            };
        }

        protected virtual void NavigationWillOccur() { }



        /// <summary>
        /// Only places the new child in the flat list; it does not subscribe to the child's events
        /// or record whether it blocks. The index assumes the parent's earlier children sit
        /// directly after it. For example, with the parent at 3 and the child second in
        /// ChildElements (index 1), the child is inserted at 3 + 1 + 1 = 5.
        /// </summary>
        protected virtual void SetupElementChild(PageElementViewModel element, PageElementViewModel child)
        {

            int index = pages.IndexOf(element) + element.ChildElements.IndexOf(child) + 1;

            pages.Insert(index, child);
        }

        /// <summary>
        /// This only removes the child from the flat list, leaving its subscriptions and blocking
        /// status untouched.
        /// </summary>
        protected virtual void TearDownElementChild(PageElementViewModel element, PageElementViewModel child)
        {
            pages.Remove(child);
        }

        /// <summary>
        /// The returned handler clears IsDisplayingDialog, which raises IsDisplayingDialogChanged,
        /// and then raises DataLoaded.
        /// </summary>
        protected Action<DialogViewModel> CreateDefaultDialogCompletionHandler()
            => dlg =>
            {
                IsDisplayingDialog = false;
                this.OnDataLoaded();
            };

        internal bool RemoveChild(PageElementViewModel child)
        {
            return TearDownElement(child);
        }

        /// <summary>
        /// Only footer buttons of the Navigation type are refreshed here; the toolbar Buttons are
        /// not touched.
        /// </summary>
        private void ReEvaluateNavigationCommands()
        {

            foreach (var toolbarButtonViewModel in Footer.ButtonList.Where(x => x.ButtonType == ToolbarButtonType.Navigation))
            {
                toolbarButtonViewModel.Click.RaiseCanExecuteChanged();
            }
        }



        /// <summary>
        /// Keeps the blocking set in step with the element's current flag. The set makes duplicates
        /// impossible, and removing an element that is absent does nothing.
        /// OnNavigationBlockedChanged is raised even when the set did not change.
        /// </summary>
        private void Child_BlocksNavigationChanged(object sender, EventArgs e)
        {

            var page = sender as PageElementViewModel;

            if (page != null)
            {
                if (page.BlocksNavigation && !blockingItems.Contains(page))
                    blockingItems.Add(page);
                else if (!page.BlocksNavigation)
                    blockingItems.RemoveWhere(x => x == page);
                OnNavigationBlockedChanged();
            }
        }


        void Buttons_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {



            // Add refreshes only the new buttons and Reset refreshes all of them. Remove needs no
            // action, and Replace or Move throw.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    SetupButtons(e.NewItems.AsToolbarButtonViewModelEnumerable());
                    break;
                case NotifyCollectionChangedAction.Reset:
                    SetupButtons(Buttons);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    break;
                default:
                    throw new NotSupportedException("Please use Add or Remove actions on buttons. Other operations a not currently supported");
            }
        }

        private static void SetupButtons(IEnumerable<ToolbarButtonViewModel> buttons)
        {
            foreach (var button in buttons)
            {
                if (button.Click != null)
                    button.Click.RaiseCanExecuteChanged();
            }
        }

        private void Child_ChildAdded(object sender, ChildElementEventArgs e)
        {
            var element = sender as PageElementViewModel;
            SetupElementChild(element, e.Element);
        }

        private void Child_ChildRemoved(object sender, ChildElementEventArgs e)
        {
            var element = sender as PageElementViewModel;
            TearDownElementChild(element, e.Element);
        }

        private void DemoModeHelper_IsInDemoModeChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged("IsInDemoMode");
        }

        /// <summary>
        /// Suppressing finalization first means the finalizer's Dispose(false), which only marks
        /// the object disposed, never runs after an explicit dispose.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        bool isDisposed;
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed) return;

            if (disposing)
            {
                // Dropping all subscribers prevents listeners from hearing about the blocking
                // changes caused by the teardown that follows.
                NavigationBlockedChanged = null;

                if (pages != null)
                {
                    // After this the page holds no elements and no button subscription, so the
                    // page should not be used again once disposed.
                    RemoveElements(pages);
                    pages = null;
                }

                if (Buttons != null)
                {
                    Buttons.CollectionChanged -= Buttons_CollectionChanged;
                    Buttons = null;
                }

                DemoModeHelper.IsInDemoModeChanged -= DemoModeHelper_IsInDemoModeChanged;
            }

            isDisposed = true;
        }
        ~PageViewModelBase()
        {
            Dispose(false);
        }
    }
}
