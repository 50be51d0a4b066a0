/*
 * An MvvmCross presentation hint that carries the view model to close, set once in the constructor
 * and read-only afterwards.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels
{
    public class HierachicalClosePresentationHint : MvxPresentationHint
    {
        public HierachicalClosePresentationHint(IMvxViewModel viewModelToClose)
        {
            ViewModelToClose = viewModelToClose;
        }

        public IMvxViewModel ViewModelToClose { get; private set; }
    }
}
