/*
 * An MvvmCross presentation hint that carries the view model to close and an action that shows the
 * next view model; both are set once in the constructor.
 */
using System;
using MvvmCross.Core.ViewModels;

namespace Gandalf
{
    public class EntryFlowClosePresentationHint : MvxPresentationHint
    {
        public EntryFlowClosePresentationHint(IMvxViewModel viewModelToClose, Action showNextViewModelAction)
        {
            ViewModelToClose = viewModelToClose;
            ShowNextViewModelAction = showNextViewModelAction;
        }

        public IMvxViewModel ViewModelToClose { get; }

        public Action ShowNextViewModelAction { get; }
    }
}
