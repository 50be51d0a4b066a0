/*
 * Defines the view models behind a paged help screen. Each HelpItemViewModel holds one page's
 * title, body, image and video link, and HelpGroupsViewModel owns the list of pages and the
 * current page index. HelpGroupsViewModel builds a footer with previous and next buttons and a
 * paginator, and keeps its index in step with that paginator, which becomes the source of the page
 * once it exists. Every change to CurrentPage re-checks whether the previous and next buttons can
 * run. HelpItems must be filled before CreateFooter, because the paginator's page count is read at
 * that moment.
 */
using System;
using System.Collections.ObjectModel;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Gandalf.Classes;
using Gandalf.Helpers;
using Gandalf.ROS;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Resources;

namespace Gandalf.ViewModels.Help
{
    public class HelpItemViewModel : MvxViewModel
    {
        #region Attributes
        /// <summary>
        /// These backing fields are public, so writing them directly skips the change notification
        /// that the matching properties raise.
        /// </summary>
        public LabelViewModel title;
        public LabelViewModel body;
        public IconViewModel helpImage;
        public string helpVideo;
        #endregion

        #region Property
        // Default background color for text box.
        public PelnoDor TextBoxBackgroundColor { get; set; } = SharedThemeManager.LightTheme.Background2;

        // Default background color for inner view.
        public PelnoDor InnerViewBackgroundColor { get; set; } = SharedThemeManager.LightTheme.ElementDialog;

        // Default border color for inner view.
        public PelnoDor InnerViewBorderColor { get; set; } = SharedThemeManager.DarkTheme.Divider;

        // Title for the help element
        public LabelViewModel Title { get { return title; } set { if (value != title) { title = value; RaisePropertyChanged(() => Title); } } }

        // Help element body text
        public LabelViewModel Body { get { return body; } set { if (value != body) { body = value; RaisePropertyChanged(() => Body); } } }

        // Help element image that will be shown next to body text
        public IconViewModel HelpImage { get { return helpImage; } set { if (value != helpImage) { helpImage = value; RaisePropertyChanged(() => HelpImage); } } }

        // Help element video url
        public String HelpVideo { get { return helpVideo; } set { if (value != helpVideo) { helpVideo = value; RaisePropertyChanged(() => HelpVideo); } } }
        #endregion
    }


    public class HelpGroupsViewModel : MvxViewModel
    {
        private LabelViewModel header;
        private IconViewModel helpIconImage;      
        /// <summary>
        /// Fallback page index. CurrentPage returns it only while the footer has no paginator; once
        /// a paginator exists, the paginator's page is returned instead.
        /// </summary>
        private int currentPage;     
       
        /// <summary>
        /// Both are created only by CreateFooter, and only when it shows footer elements. Otherwise
        /// they stay null and EvaluateExecuteChanged skips them.
        /// </summary>
        private MvxCommand previousButton;
        private MvxCommand nextButton;
        private ObservableCollection<HelpItemViewModel> helpItems;
       
        #region Properties
        // Help screen header element
        public LabelViewModel Header { get => header; set { if (value != header) { header = value; RaisePropertyChanged(() => Header); } } }
        //Property to track to which items there is navigation
        public int CurrentPage { get => FooterViewModel.PaginatorViewModel?.CurrentPage ?? currentPage; set { currentPage = value; if (FooterViewModel.PaginatorViewModel != null) FooterViewModel.PaginatorViewModel.CurrentPage = currentPage;  RaisePropertyChanged(() => CurrentPage); EvaluateExecuteChanged(); } }

        //Defaultbackground color for help screen.        
        public PelnoDor BackgroundColor { get; set; } = SharedThemeManager.LightTheme.Background;
        /// <summary>
        /// Lets a view set the page by index; the value goes through SetCurrentPage to the
        /// CurrentPage setter.
        /// </summary>
        public MvxCommand<int> EvaluateCurrentPage { get; set; }

        // Footer instance to link the help items to.
        public FooterViewModel FooterViewModel { get; set; }
        /// <summary>
        /// Lets a view set the page by passing the item shown; that item's position in HelpItems
        /// becomes the page.
        /// </summary>
        public MvxCommand<HelpItemViewModel> EvaluateCurrentPageCommand { get; set; }

        public IconViewModel HelpIconImage { get => helpIconImage; set { if (value != helpIconImage) { helpIconImage = value; RaisePropertyChanged(() => HelpIconImage); } } }

        // Number of pages for navigation
        public int NumberOfSubSections => HelpItems?.Count ?? 0;

        /// <summary>
        /// Assigning a new collection raises change notification but does not resize an existing
        /// paginator, whose count was fixed in CreateFooter.
        /// </summary>
        public ObservableCollection<HelpItemViewModel> HelpItems { get => helpItems; set => SetProperty(ref helpItems, value); }
        #endregion              

        #region Initalization
        /// <summary>
        /// Default initalization for a HelpGroup.
        /// </summary>
        public HelpGroupsViewModel()
        {
            HelpItems = new ObservableCollection<HelpItemViewModel>();
            EvaluateCurrentPage = new MvxCommand<int>(SetCurrentPage);
            EvaluateCurrentPageCommand = new MvxCommand<HelpItemViewModel>(UpdateCurrentPage);
        }
        #endregion


        #region Methods

        /// <summary>
        /// Replaces any earlier footer with a new dark one. If showFooterElementsForSinglePage is
        /// false and there is at most one item, the footer gets no buttons and no paginator.
        /// Otherwise it gets, in order, a previous button, a paginator sized to the item count and
        /// a next button. For example, 3 items give a 3-page paginator.
        /// </summary>
        public FooterViewModel CreateFooter(bool showFooterElementsForSinglePage = true)
        {
            FooterViewModel = FooterViewModelFactory.CreateFooter(ColorStyles.Dark);

            if (NumberOfSubSections > 1 || showFooterElementsForSinglePage)
            {
                FooterViewModel.AddButton("icon_arrow_left_circle_s", Strings.HelpButtonPreviousLabel,
                previousButton = new MvxCommand(ChangePrevious, CanChangePrevious), Alignment.Left);

                FooterViewModel.AddPaginator(NumberOfSubSections);
                FooterViewModel.AddButton("icon_arrow_right_circle_s", Strings.HelpButtonNextLabel,
                    nextButton = new MvxCommand(ChangeNext, CanChangeNext), Alignment.Right);
            }
            return FooterViewModel;
        }

        private void UpdateCurrentPage(HelpItemViewModel helpItemViewModel)
        {
            // IndexOf gives -1 for an item that is not in the list, which leaves the page
            // unchanged. A null list gives 0, which moves to the first page.
            var pos = HelpItems?.IndexOf(helpItemViewModel) ?? 0;

            if (pos < 0) return;

            CurrentPage = pos;

        }

        private void SetCurrentPage(int page) => CurrentPage = page;

        /// <summary>
        /// The buttons' CanChangePrevious and CanChangeNext keep the page within 0 to
        /// NumberOfSubSections - 1.
        /// </summary>
        public void ChangePrevious() => CurrentPage--;

        public void ChangeNext() => CurrentPage++;

        public bool CanChangePrevious() => CurrentPage > 0;

        /// <summary>
        /// For example, with 3 items next is enabled on pages 0 and 1 and disabled on page 2. With
        /// no items the limit is -1, so next is never enabled.
        /// </summary>
        public bool CanChangeNext() => CurrentPage < NumberOfSubSections - 1;

        /// <summary>
        /// Called from the CurrentPage setter so the footer buttons enable and disable as the page
        /// moves.
        /// </summary>
        public void EvaluateExecuteChanged()
        {
            previousButton?.RaiseCanExecuteChanged();
            nextButton?.RaiseCanExecuteChanged();
        }
        #endregion
    }
}
