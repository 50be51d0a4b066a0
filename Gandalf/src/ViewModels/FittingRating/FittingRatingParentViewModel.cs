/*
 * Hosts the fitting rating flow: it owns the shared header and footer, listens to the navigation
 * manager's ChoiceSelected event and, on each event, reshapes the header and footer for the page
 * about to appear, records it in CurrentPage and shows that page's view model. Start triggers the
 * first navigation and clears the rating badge count. Closing, from the header dialog or a footer
 * button, resets the manager and closes this view model; Dispose removes the event subscription.
 */
using System;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using MvvmCross.Core.ViewModels;
using Resources;
using System.Linq;
using ReSound.XPlatform.CloudCommonData;
using Gandalf.Classes;
using Gandalf.ROS;
using Gandalf.ROS.RSR;
using Common;
using Common.Tracking;
using MvvmCross.Platform;
using System.Collections.Generic;
using ReSound.XPlatform.CloudCommonData.Models;
using System.Threading.Tasks;

namespace Gandalf.ViewModels.FittingRating
{
    public class FittingRatingParentViewModel : MvxViewModel, IDisposable
    {
        private readonly IFittingRatingNavigationManager FittingRatingNavigationManager;
        private readonly IFittingRatingRepository FittingRatingRepository;
        private Type _currentPage;

        private string Caller;
        public FittingRatingParentViewModel( 
            IFittingRatingNavigationManager fittingRatingNavigationManager,
            IFittingRatingRepository fittingRatingRepository)
        {
            FittingRatingNavigationManager = fittingRatingNavigationManager;
            FittingRatingRepository = fittingRatingRepository;
            // The subscription lasts until Dispose; until then the manager keeps this instance
            // reachable and keeps invoking its handler.
            FittingRatingNavigationManager.ChoiceSelected += UpdateHeaderAndFootterOnChoiceSelected;

            HeaderViewModel = HeaderViewModelFactory.CreateHeader(Strings.FPRHeader, ColorStyles.Light)
                                                    .AddCloseButton(ShowDialogClose);

            // The header must already hold a button here, otherwise FirstOrDefault yields null and
            // the access throws.
            HeaderViewModel.ButtonList.FirstOrDefault().Icon.NormalColor = SharedThemeManager.LightTheme.Element;
                
            FooterViewModel = FooterViewModelFactory.CreateFooter(ColorStyles.Light);

            Caller = null;
        }

        public void Init(Source param)
        {
            // Copying the caller onto the manager lets the uploading page include it when tracking
            // a successful submission.
            Caller = param.Caller;
            FittingRatingNavigationManager.Caller = Caller;
        }

        public override async void Start()
        {
            base.Start();
            // Task.Yield defers the rest of this method to a later continuation, so the first page
            // is requested after Start has returned to its caller.
            await Task.Yield();

            FittingRatingNavigationManager.GoToNextState();

            var mgr = Mvx.GetSingleton<BadgeManager>();
            // Opening the flow sets the stored rating push count to zero and persists it.
            mgr.SetCount(0, "RftRatingPushCountKey");
            mgr.Save();

            NavigationTracker.Navigation("FittingRating");
        }

        public HeaderViewModel HeaderViewModel { get; private set; }
        public FooterViewModel FooterViewModel { get; private set; }

        public Type CurrentPage
        {
            get { return _currentPage; }
            set { SetProperty(ref _currentPage, value);}
        }

        void UpdateHeaderAndFootterOnChoiceSelected(object sender, EventArgs e)
        {
            var args = e as NavigationEventArgs;
            UpdateHeaderAndFooter(args.NextPage);
            CurrentPage = args.NextPage;
            
            // Show current ViewModel
            ShowViewModel(args.NextPage);
        }

        private void UpdateHeaderAndFooter(Type currentPage)
        {
             // && binds tighter than ||, so this matches either a thank-you page for a Satisfied
             // rating or the error page; a thank-you page for any other rating falls to the RSR
             // branch below. CurrentRating must be set when the thank-you page is reached.
             if (currentPage == typeof(FittingRatingThankYouViewModel) && FittingRatingNavigationManager.CurrentRating.Value == RFTRatingsValue.Satisfied || currentPage == typeof(FittingRatingErrorUploadViewModel))
            {
                RemoveHeaderCloseButton();
                AddFooterCloseButton();
            }
            else if (currentPage == typeof(FittingRatingUploadingViewModel))
            {
                RemoveHeaderCloseButton();
            }
            else if (ShouldShowRSRThanksVariant(currentPage))
            {
                RemoveHeaderCloseButton();
                AddFooterNoThanksElaborate();
            }
        }

        private void ShowDialogClose()
        {
            var cancelButton = new MvxCommand(() =>
            {
                // Confirming close asks the repository to remind the user another time before
                // resetting and closing; the other dialog button has a null command and only
                // dismisses the dialog.
                FittingRatingRepository.RemindAnotherTime();
                OnClose();
            });

            var dialogs = new List<DialogButtonViewModel> { DialogViewModelInitArguments.CreateDefaultButton(Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall, cancelButton), DialogViewModelInitArguments.CreateBoldButton(Strings.FPRAbortAlertButtonLabelDontClose, null) };

            DialogViewModel.ShowDialog(Strings.FPRAbortAlertHeader, Strings.FPRAbortAlertBody, dialogs);
        }

        private void OnClose()
        {
            // ResetState runs before Close so the shared manager starts with no rating and
            // NotSubmitted the next time the flow opens.
            FittingRatingNavigationManager.ResetState();
            Close(this);
        }

        private void AddHeaderCloseButton()
        {
        }

        private void RemoveHeaderCloseButton()
        {
            var button = FindHeaderCloseButton();
            if (button != null)
            {
                button.Enabled = false;
                HeaderViewModel.ButtonList.Remove(button);
            }
        }

        ToolbarButtonViewModel FindHeaderCloseButton()
        {
            return HeaderViewModel.ButtonList.FirstOrDefault(x => x.ButtonType == ToolbarButtonType.Cancel);
        }
        private void AddFooterCloseButton()
        {
            // Footer buttons are matched by label text, so a repeated call adds no second close
            // button.
            if (DoesFooterContainCloseButton()) return;

            FooterViewModel.AddBoldButton(null, Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall, new MvxCommand(OnClose), Alignment.Center);
        }

        private void AddFooterNoThanksElaborate()
        {
            FooterViewModel.AddButton(string.Empty, Strings.ConsentPopupButtonNoThanks, new MvxCommand(CloseForThanksViewModel), Alignment.Left);
            FooterViewModel.AddBoldButton(null, Strings.FPRButtonLabelStartRSR, new MvxCommand(StartRSR), Alignment.Right, Alignment.Left);
        }

        void StartRSR()
        {
            // The rating is read before OnClose because ResetState clears CurrentRating; its
            // comparison value is then passed to DefineProblemViewModel.
            var rating = FittingRatingNavigationManager.CurrentRating;
            OnClose();

			ShowViewModel<DefineProblemViewModel>(new DefineProblemViewModel.DefineProblemViewModelInitArguments
			{
				StartedFromFPR = true,
				ComparisonValue = rating.FittingComparison
			});
        }

        void CloseForThanksViewModel()
        {
            // Same read-before-reset order as StartRSR. When the comparison is Worse and demo mode
            // is off, a rollback starts only if any RFX is available.
            var rating = FittingRatingNavigationManager.CurrentRating;
            OnClose();

            var sharedViewModel = new ROSDialogViewModel();

            if ((rating.FittingComparison == FittingComparisonValue.Worse) && !DemoModeHelper.IsInDemoMode)
            { 
                if (sharedViewModel.CheckIfAnyRfxAvailable())
                {
                    sharedViewModel.StartRollback();
                }
            }
        }

        private bool DoesFooterContainCloseButton()
        {
            return FooterViewModel.ButtonList.Any(x => x.Label != null && x.Label.Text == Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall);
        }

        /// <summary>
        /// Manually call this if not using the ChoiceViewModel
        /// </summary>
        public void UpdateCurrentPage()
        {
          // The manager then raises ChoiceSelected, which reaches
          // UpdateHeaderAndFootterOnChoiceSelected here.
          FittingRatingNavigationManager.GoToNextState();
        }

        private bool ShouldShowRSRThanksVariant(Type currentPage)
        {
            // True only for the thank-you page when the rating is not Satisfied.
            if(currentPage == typeof(FittingRatingThankYouViewModel) && !(FittingRatingNavigationManager.CurrentRating.Value == RFTRatingsValue.Satisfied))
            {
                return true;
            }

            return false;
        }

        public void Dispose()
        {
            FittingRatingNavigationManager.ChoiceSelected -= UpdateHeaderAndFootterOnChoiceSelected;
        }

        public class Source
        {
            public string Caller { get; set; }
        }
    }

}
