/*
 * An MvvmCross presentation hint that carries the view model to refresh, set once in the
 * constructor and read-only afterwards.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels
{
    public class RefreshViewModelPresentationHint : MvxPresentationHint
    {
        public RefreshViewModelPresentationHint(IMvxViewModel viewModelToRefresh)
        {
            ViewModelToRefresh = viewModelToRefresh;
        }

        public IMvxViewModel ViewModelToRefresh { get; private set; }
    }
}
