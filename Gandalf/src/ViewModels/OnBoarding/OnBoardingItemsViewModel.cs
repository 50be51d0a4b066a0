/*
 * Drives a paged onboarding tour of five fixed help items, each built from resource strings and a
 * video name. A footer holds previous and next toolbar buttons around a paginator. CreateFooter
 * must run and its result be stored in FooterViewModel before any page change, because CurrentPage
 * reads and writes that paginator. Page moves come from the buttons, a page index or a shown item,
 * and on the last page next is swapped for a got-it button that runs CloseAction.
 */
using System;
using System.Collections.ObjectModel;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Help;
using MvvmCross.Core.ViewModels;
using Resources;

namespace Gandalf.ViewModels.OnBoarding
{
    public class OnBoardingItemsViewModel : MvxViewModel
    {
        private LabelViewModel header;
        private IconViewModel onBoardingIconImage;
        /// <summary>
        /// The title and body styles are applied to every item built below.
        /// </summary>
        private FontStyle HeaderFonstyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft;
        private FontStyle TitleFonstyle = SharedThemeManager.LightTheme.FontStyles.Title;
        private FontStyle BodyFonstyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonInactive;
        public PelnoDor BackgroundColor { get; set; } = SharedThemeManager.LightTheme.Background;        

        public MvxCommand<int> EvaluateCurrentPage { get; set; }
        public MvxCommand<HelpItemViewModel> EvaluateCurrentPageCommand { get; set; }
        private IMvxCommand GotItCommand { get; set; }

        /// <summary>
        /// Last page set through CurrentPage; while a move checks whether it is leaving the last
        /// page, this still holds the old page.
        /// </summary>
        private int currentPage;
        private ToolbarButtonViewModel prevButton;
        private ToolbarButtonViewModel nxtButton;
        private ToolbarButtonViewModel gotItButton;

        private MvxCommand previousButton;
        private MvxCommand nextButton;
        
        /// <summary>
        /// The footer is not built here, so CurrentPage cannot be used until CreateFooter has run
        /// and its result is stored.
        /// </summary>
        public OnBoardingItemsViewModel()
        {
            OnBoardingItems = new ObservableCollection<HelpItemViewModel>();
            AddOnBoardingItems();
 
            CreateButtons();
            EvaluateCurrentPage = new MvxCommand<int>(SetCurrentPage);
            EvaluateCurrentPageCommand = new MvxCommand<HelpItemViewModel>(UpdateCurrentPage);
        }

        private void CreateButtons()
        {
            // Each command is stored in a field inside the call so EvaluateExecuteChanged can
            // later refresh the previous and next buttons; got-it has no can-execute check.
            prevButton = ButtonViewModelFactory.CreateToolbarButton("icon_arrow_left_circle_s", Strings.HelpButtonPreviousLabel, previousButton = new MvxCommand(ChangePrevious, CanChangePrevious), ColorStyles.Dark, Alignment.Left);
            nxtButton = ButtonViewModelFactory.CreateToolbarButton("icon_arrow_right_circle_s", Strings.HelpButtonNextLabel, nextButton = new MvxCommand(ChangeNext, CanChangeNext), ColorStyles.Dark, Alignment.Right);
            gotItButton = ButtonViewModelFactory.CreateToolbarButton("", Strings.NudgingTipConfirmButton, GotItCommand = new MvxCommand(OnGotIt), ColorStyles.Dark, Alignment.Right);
        }
        public Action CloseAction { get; set; }

        /// <summary>
        /// The order of adding is the page order: index 0 is the programs card and index 4 the
        /// volume controls page.
        /// </summary>
        private void AddOnBoardingItems()
        {
            OnBoardingItems.Add(new HelpItemViewModel()
            {
                Body = new LabelViewModel() { Text = Strings.HelpProgramsCardsText, FontStyle = BodyFonstyle },
                Title = new LabelViewModel() { Text = Strings.MoreHelpSubmenuChangingProgramsLabel, FontStyle = TitleFonstyle },
                HelpVideo = "help_program_change"
            });
            OnBoardingItems.Add(new HelpItemViewModel()
            {
                Body = new LabelViewModel() { Text = Strings.HelpProgramsProgramOverviewText, FontStyle = BodyFonstyle },
                Title = new LabelViewModel() { Text = Strings.ProgOverviewHeaderTitle, FontStyle = TitleFonstyle },
                HelpVideo = "help_program_overview"
            });
            OnBoardingItems.Add(new HelpItemViewModel()
            {
                Body = new LabelViewModel() { Text = Strings.HelpQuickButtonsQBText, FontStyle = BodyFonstyle },
                Title = new LabelViewModel() { Text = Strings.HelpQuickButtonsQBTitle, FontStyle = TitleFonstyle },
                HelpVideo = "help_quickbuttons"
            });
            OnBoardingItems.Add(new HelpItemViewModel()
            {
                Body = new LabelViewModel() { Text = Strings.HelpSoundEnhancerIntroText, FontStyle = BodyFonstyle },
                Title = new LabelViewModel() { Text = Strings.HomeButtonLabelFineTune, FontStyle = TitleFonstyle },
                HelpVideo = "help_sound_enhancer",
            });
            OnBoardingItems.Add(new HelpItemViewModel()
            {
                Body = new LabelViewModel() { Text = Strings.HelpVolumeControlsVolumeText, FontStyle = BodyFonstyle },
                Title = new LabelViewModel() { Text = Strings.HelpChapterTitleVolumeControls, FontStyle = TitleFonstyle },
                HelpVideo = "help_volume"
            });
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

        public int CurrentPage
        {
            // Reads from the paginator rather than the currentPage field, so the footer must
            // exist.
            get => FooterViewModel.PaginatorViewModel.CurrentPage; 
            set
            {
                // There is no range check and no equality test, so every assignment notifies and
                // re-evaluates both buttons' enabled states.
                currentPage = value;
                FooterViewModel.PaginatorViewModel.CurrentPage = currentPage;
                RaisePropertyChanged(()=>CurrentPage);
                EvaluateExecuteChanged();
            }
        }

        public FooterViewModel FooterViewModel { get; set; }

        public IconViewModel OnBoardingIconImage
        {
            get => onBoardingIconImage;
            set
            {
                if (value != onBoardingIconImage)
                {
                    onBoardingIconImage = value;
                    RaisePropertyChanged(() => OnBoardingIconImage);
                }
            }
        }

        public int NumberOfSubSections => OnBoardingItems.Count;

        public ObservableCollection<HelpItemViewModel> OnBoardingItems { get; set; }

        public FooterViewModel CreateFooter()
        {
            // Buttons go in as previous, then a paginator for all items starting at page 0, then
            // next; next later trades places with got-it.
            FooterViewModel = FooterViewModelFactory.CreateFooter(ColorStyles.Dark);
            FooterViewModel.ButtonList.Add(prevButton);
            FooterViewModel.AddPaginator(NumberOfSubSections, 0);
            FooterViewModel.ButtonList.Add(nxtButton);
            return FooterViewModel;
        }

        private void UpdateCurrentPage(HelpItemViewModel onBoardingItemViewModel)
        {
            // Items not in the collection give -1 and are ignored.
            int index = OnBoardingItems.IndexOf(onBoardingItemViewModel);
            if (index < 0)
                return;
            // Landing on the last item shows got-it. Got-it goes back to next only when the move
            // is from the last page to the one before it, e.g. with five items from page 4 to page
            // 3.
            if (index == OnBoardingItems.Count - 1)
            {
                FooterViewModel.ReplaceButton(nxtButton, gotItButton);
            } else if(currentPage == OnBoardingItems.Count - 1 && index == OnBoardingItems.Count - 2)
            {
                FooterViewModel.ReplaceButton(gotItButton, nxtButton);
            }
            
            // Set after the swap because the check above compares against the old currentPage.
            CurrentPage = index;
        }

        private void SetCurrentPage(int page)
        {
            // Same button rule as UpdateCurrentPage but for a page number, which is used as given.
            if (page == OnBoardingItems.Count - 1)
            {
                FooterViewModel.ReplaceButton(nxtButton, gotItButton);
            }
            else if (currentPage == OnBoardingItems.Count - 1 && page == OnBoardingItems.Count - 2)
            {
                FooterViewModel.ReplaceButton(gotItButton, nxtButton);
            }
            CurrentPage = page;
        }

        public void ChangePrevious()
        {
            // The decrement goes through the property: it reads the paginator page and writes one
            // less, which also updates currentPage.
            CurrentPage--;
            // Ending on the second-to-last page means the move left the last page, so got-it
            // reverts to next; e.g. with five items, page 4 to 3.
            if (currentPage == OnBoardingItems.Count-2)
                FooterViewModel.ReplaceButton(gotItButton, nxtButton);
        }

        public void ChangeNext()
        {
            CurrentPage++;
            // Reaching the last page, e.g. page 4 of five, swaps next for got-it.
            if (CurrentPage == OnBoardingItems.Count - 1)
                FooterViewModel.ReplaceButton(nxtButton, gotItButton);
        }

        /// <summary>
        /// With five items, previous is enabled on pages 1 to 4 and next on pages 0 to 3.
        /// </summary>
        public bool CanChangePrevious() => CurrentPage > 0;
        public bool CanChangeNext() => CurrentPage < NumberOfSubSections - 1;

        /// <summary>
        /// CloseAction must be assigned before got-it is pressed; the pager view model sets it in
        /// Init.
        /// </summary>
        private void OnGotIt() => CloseAction();

        /// <summary>
        /// Called from the CurrentPage setter so bound buttons re-query CanChangePrevious and
        /// CanChangeNext after each move.
        /// </summary>
        public void EvaluateExecuteChanged()
        {
            previousButton.RaiseCanExecuteChanged();
            nextButton.RaiseCanExecuteChanged();
        }
    }

}
