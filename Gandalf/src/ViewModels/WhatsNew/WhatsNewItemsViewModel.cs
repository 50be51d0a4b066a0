/*
 * Drives a paged what's-new tour built from a WhatsNewModel. Each model item becomes a help item
 * whose title and body are looked up by resource key in the current Strings culture, along with an
 * image and a movie name. As in the onboarding tour, a footer of previous and next buttons around
 * a paginator must be created and stored before any page change. On the last page, next is swapped
 * for a got-it button that runs CloseAction.
 */
using System;
using System.Collections.ObjectModel;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Help;
using MvvmCross.Core.ViewModels;
using Resources;

namespace Gandalf.ViewModels.WhatsNew
{
    public class WhatsNewItemsViewModel : MvxViewModel
    {
        private LabelViewModel header;
        private IconViewModel whatsNewIconImage;
        private FontStyle HeaderFonstyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft;
        private FontStyle TitleFonstyle = SharedThemeManager.LightTheme.FontStyles.Title;
        private FontStyle BodyFonstyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonInactive;
        private ToolbarButtonViewModel prevButton;
        private ToolbarButtonViewModel nxtButton;
        private ToolbarButtonViewModel gotItButton;
        private MvxCommand previousButton;
        private MvxCommand nextButton;
        /// <summary>
        /// Read only in the constructor to fill WhatsNewItems; later changes to the model do not
        /// reach the pages.
        /// </summary>
        private readonly WhatsNewModel WhatsNewModel;

        public MvxCommand<int> EvaluateCurrentPage { get; set; }
        public MvxCommand<HelpItemViewModel> EvaluateCurrentPageCommand { get; set; }
        private IMvxCommand GotItCommand { get; set; }
        public PelnoDor BackgroundColor { get; set; } = SharedThemeManager.LightTheme.Background;        

        public WhatsNewItemsViewModel(WhatsNewModel whatsNewModel)
        {
            // The model is stored before AddWhatsNewItems, which reads it.
            WhatsNewModel = whatsNewModel;
            WhatsNewItems = new ObservableCollection<HelpItemViewModel>();
            AddWhatsNewItems();
            CreateButtons();
            EvaluateCurrentPage = new MvxCommand<int>(SetCurrentPage);
            EvaluateCurrentPageCommand = new MvxCommand<HelpItemViewModel>(UpdateCurrentPage);
        }

        private void CreateButtons()
        {
            prevButton = ButtonViewModelFactory.CreateToolbarButton("icon_arrow_left_circle_s", Strings.HelpButtonPreviousLabel, previousButton = new MvxCommand(ChangePrevious, CanChangePrevious), ColorStyles.Dark, Alignment.Left);
            nxtButton = ButtonViewModelFactory.CreateToolbarButton("icon_arrow_right_circle_s", Strings.HelpButtonNextLabel, nextButton = new MvxCommand(ChangeNext, CanChangeNext), ColorStyles.Dark, Alignment.Right);
            gotItButton = ButtonViewModelFactory.CreateToolbarButton("", Strings.NudgingTipConfirmButton, GotItCommand = new MvxCommand(OnGotIt), ColorStyles.Dark, Alignment.Right);
        }
        public Action CloseAction { get; set; }

        private void AddWhatsNewItems()
        {
            foreach (var whatsNewItemModel in WhatsNewModel.WhatsNewItems)
            {
                // GetString returns null for a key missing from the resources, leaving that label
                // without text; page order follows the model's item order.
                WhatsNewItems.Add(new HelpItemViewModel()
                {
                    Body = new LabelViewModel() { Text = Strings.ResourceManager.GetString(whatsNewItemModel.BodyResourceKey, Strings.Culture), FontStyle = BodyFonstyle },
                    Title = new LabelViewModel() { Text = Strings.ResourceManager.GetString(whatsNewItemModel.HeaderResourceKey, Strings.Culture), FontStyle = TitleFonstyle },
                    HelpImage = new IconViewModel() { IconName = whatsNewItemModel.Image, NormalColor = PelnoDor.Empty },
                    HelpVideo = whatsNewItemModel.Movie
                });
            }
        }

        public LabelViewModel Header
        {
            get => header;
            set
            {
                if (value != header)
                {
                    header = value;
                    RaisePropertyChanged(() => Header);
                }
            }
        }

        private int currentPage;
        public int CurrentPage
        {
            // Taken from the paginator, so FooterViewModel must be set first.
            get => FooterViewModel.PaginatorViewModel.CurrentPage;
            set
            {
                // Every assignment notifies and refreshes both buttons, even for the same page.
                currentPage = value;
                FooterViewModel.PaginatorViewModel.CurrentPage = currentPage;
                RaisePropertyChanged(() => CurrentPage);
                EvaluateExecuteChanged();
            }
        }

        public FooterViewModel FooterViewModel { get; set; }

        public IconViewModel WhatsNewIconImage
        {
            get => whatsNewIconImage;
            set
            {
                if (value != whatsNewIconImage)
                {
                    whatsNewIconImage = value;
                    RaisePropertyChanged(() => WhatsNewIconImage);
                }
            }
        }

        public int NumberOfSubSections => WhatsNewItems.Count;

        public ObservableCollection<HelpItemViewModel> WhatsNewItems { get; set; }

        public FooterViewModel CreateFooter()
        {
            FooterViewModel = FooterViewModelFactory.CreateFooter(ColorStyles.Dark);
            FooterViewModel.ButtonList.Add(prevButton);
            // The paginator is sized to the item count and starts at page 0; an empty model gives
            // it zero pages.
            FooterViewModel.AddPaginator(NumberOfSubSections, 0);
            FooterViewModel.ButtonList.Add(nxtButton);
            return FooterViewModel;
        }

        private void UpdateCurrentPage(HelpItemViewModel whatsnewItemViewModel)
        {
            // Unknown items give -1 and leave the page unchanged.
            int index = WhatsNewItems.IndexOf(whatsnewItemViewModel);
            if (index < 0)
                return;
            // Reaching the last page shows got-it; stepping back from the last page to any
            // earlier one restores next, e.g. with 4 items, going from page 3 to page 1.
            if (index == WhatsNewItems.Count - 1)
            {
                FooterViewModel.ReplaceButton(nxtButton, gotItButton);
            } else if(currentPage == WhatsNewItems.Count - 1 && index < WhatsNewItems.Count - 1)
            {
                FooterViewModel.ReplaceButton(gotItButton, nxtButton);
            }

            // Assigned after the swap since the check above needs the previous page in
            // currentPage.
            CurrentPage = index;
        }

        private void SetCurrentPage(int page)
        {
            // Same rule as UpdateCurrentPage for a given page number, e.g. with 4 items a jump
            // from page 3 to 0 restores next; the number is not range-checked.
            if (page == WhatsNewItems.Count - 1)
            {
                FooterViewModel.ReplaceButton(nxtButton, gotItButton);
            }
            else if (currentPage == WhatsNewItems.Count - 1 && page < WhatsNewItems.Count - 1)
            {
                FooterViewModel.ReplaceButton(gotItButton, nxtButton);
            }
            CurrentPage = page;
        }

        public void ChangePrevious()
        {
            // Goes through the property, so currentPage holds the new page when tested below.
            CurrentPage--;
            // Landing on the second-to-last page means the last page was left, so next returns;
            // e.g. with 4 items, page 3 to 2.
            if (currentPage == WhatsNewItems.Count-2)
                FooterViewModel.ReplaceButton(gotItButton, nxtButton);
        }

        public void ChangeNext()
        {
            CurrentPage++;
            // With 4 items, reaching page 3 swaps next for got-it.
            if (CurrentPage == WhatsNewItems.Count - 1)
                FooterViewModel.ReplaceButton(nxtButton, gotItButton);
        }

        /// <summary>
        /// With 4 items, previous is enabled on pages 1 to 3 and next on 0 to 2; with one item
        /// neither is.
        /// </summary>
        public bool CanChangePrevious() => CurrentPage > 0;
        public bool CanGotIt() => true;
        public bool CanChangeNext() => CurrentPage < NumberOfSubSections - 1;

        /// <summary>
        /// Needs CloseAction set before got-it is pressed.
        /// </summary>
        private void OnGotIt() => CloseAction();

        public void EvaluateExecuteChanged()
        {
            // Makes bound buttons re-query CanChangePrevious and CanChangeNext after each page
            // change.
            previousButton.RaiseCanExecuteChanged();
            nextButton.RaiseCanExecuteChanged();
        }
    }

}
