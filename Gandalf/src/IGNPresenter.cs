/*
 * Declares a presenter query for the view model type now shown. A second contract raises show,
 * close and refresh events and has an OnDroidBackPressed hook that takes a view model type.
 */
using System;

namespace Gandalf
{
    public interface IGNPresenter
    {
        Type CurrentShownViewModel { get; }
    }

    public interface IBrimeTor
    {
        event EventHandler<ViewModelChangedEventArgs> ShowViewModelCalled;
        event EventHandler<ViewModelChangedEventArgs> CloseCalled;
        event EventHandler<Gandalf.ViewModels.RefreshViewModelPresentationHint> RefreshViewModelCalled;
        void OnDroidBackPressed(Type viewModelToClose);
    }
}
