/*
 * Hosts the onboarding tour. The constructor builds a dark header with a close button, plus a
 * close command. Init creates the items view model, builds and stores its footer, and routes its
 * got-it action to closing this view.
 */
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using MvvmCross.Core.ViewModels;
using Resources;


namespace Gandalf.ViewModels.OnBoarding
{
    public class OnBoardingViewPagerViewModel : MvxViewModel
    {
        public FrameBackground Background { get; } = new FrameBackground();

        public OnBoardingViewPagerViewModel()
        {
            CloseViewCommand = new MvxCommand(() => { Close(this); });
            
            HeaderVM = HeaderViewModelFactory.CreateHeader(Strings.HelpOnboardingTourTitle, ColorStyles.Dark);
            HeaderVM.AddCloseButton(this);
        }

        public void Init()
        {
            OnBoardingItems = new OnBoardingItemsViewModel();
            // Must run before FooterVM is read or any page changes, since both use this footer.
            OnBoardingItems.FooterViewModel = OnBoardingItems.CreateFooter();
            // Got-it on the last page closes this pager.
            OnBoardingItems.CloseAction = CloseParentView;
        }

        public IMvxCommand CloseViewCommand
        {
            get; private set;
        }

        public OnBoardingItemsViewModel OnBoardingItems { get; set; }
        
        public FooterViewModel FooterVM
        {
            get { return OnBoardingItems.FooterViewModel;}
        }
        
        public void CloseParentView()
        {
            Close(this);
        }
        

        public HeaderViewModel HeaderVM { get; private set; }
    }
}
