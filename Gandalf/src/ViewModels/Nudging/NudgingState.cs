/*
 * Navigation state for the nudging flow, which keeps the flow's root view model.
 */
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf.ViewModels.Nudging
{
    public class NudgingState : PageViewModelNavigationStateBase
    {
        public MvvmCross.Core.ViewModels.IMvxViewModel RootViewModel { set; get; }
    }
}
