/*
 * Requests view model navigation and presentation changes through the MvvmCross main thread
 * dispatcher. Every ShowViewModel overload turns its parameters into an IMvxBundle and ends in
 * ShowViewModelImpl, which builds an MvxViewModelRequest. Close builds a close hint and goes
 * through ChangePresentation. Both paths return false without acting when the registered
 * dispatcher is not an IMvxViewDispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform.Platform;
using MvvmCross.Platform.Core;
using MvvmCross.Core.Views;
using MvvmCross.Platform;

namespace Gandalf.ViewModels
{
    public static class NavigationHelper
    {
        /// <summary>
        /// Turns an anonymous object into a string dictionary of its simple properties. For
        /// example, new { argumentsId = id } becomes one entry keyed argumentsId.
        /// </summary>
        public static bool ShowViewModel<TViewModel>(object parameterValuesObject, IMvxBundle presentationBundle = null, MvxRequestedBy requestedBy = null) 
            where TViewModel : IMvxViewModel
        {
            return ShowViewModel(typeof(TViewModel), parameterValuesObject.ToSimplePropertyDictionary(), presentationBundle, requestedBy);
        }

        public static bool ShowViewModel<TViewModel>(IDictionary<string, string> parameterValues, IMvxBundle presentationBundle = null, MvxRequestedBy requestedBy = null) 
            where TViewModel : IMvxViewModel
        {
            return ShowViewModel(typeof(TViewModel), new MvxBundle(parameterValues.ToSimplePropertyDictionary()), presentationBundle, requestedBy);
        }

        public static bool ShowViewModel<TViewModel>(IMvxBundle parameterBundle = null, IMvxBundle presentationBundle = null, MvxRequestedBy requestedBy = null) 
            where TViewModel : IMvxViewModel
        {
            return ShowViewModel(typeof(TViewModel), parameterBundle, presentationBundle, requestedBy);
        }

        public static bool ShowViewModel(Type viewModelType, object parameterValuesObject, IMvxBundle presentationBundle = null, MvxRequestedBy requestedBy = null)
        {
            return ShowViewModel(viewModelType, new MvxBundle(parameterValuesObject.ToSimplePropertyDictionary()), presentationBundle, requestedBy);
        }

        public static bool ShowViewModel(Type viewModelType, IDictionary<string, string> parameterValues, IMvxBundle presentationBundle = null, MvxRequestedBy requestedBy = null)
        {
            return ShowViewModel(viewModelType, new MvxBundle(parameterValues), presentationBundle, requestedBy);
        }

        /// <summary>
        /// Every overload ends here. A null parameterBundle is passed on to the request unchanged.
        /// </summary>
        public static bool ShowViewModel(Type viewModelType, IMvxBundle parameterBundle = null, IMvxBundle presentationBundle = null, MvxRequestedBy requestedBy = null)
        {
            return ShowViewModelImpl (viewModelType, parameterBundle, presentationBundle, requestedBy);
        }

        /// <summary>
        /// Closing is requested as a presentation change carrying the view model, so it shares
        /// ChangePresentation's dispatcher check and return value.
        /// </summary>
        public static bool Close(IMvxViewModel viewModel)
        {
            var hint = new MvxClosePresentationHint(viewModel);

            return ChangePresentation(hint);
        }

        public static bool ChangePresentation(MvxPresentationHint hint)
        {
            MvxTrace.Trace("Requesting presentation change via NavigationHelper");

            // The main thread dispatcher singleton is cast to IMvxViewDispatcher. If it is missing
            // or does not implement that interface, the cast yields null and the hint is dropped
            // with false.
            var dispatcher = MvxSingleton<IMvxMainThreadDispatcher>.Instance as IMvxViewDispatcher;

            if (dispatcher != null)
            {
                return dispatcher.ChangePresentation(hint);
            }

            return false;
        }

        private static bool ShowViewModelImpl(Type viewModelType, IMvxBundle parameterBundle, IMvxBundle presentationBundle, MvxRequestedBy requestedBy)
        {
            MvxTrace.Trace("Showing ViewModel {0} via NavigationHelper", viewModelType.Name);

            // Uses the same dispatcher lookup as ChangePresentation. It returns the dispatcher's
            // own result, or false when no view dispatcher is registered.
            var dispatcher = MvxSingleton<IMvxMainThreadDispatcher>.Instance as IMvxViewDispatcher;

            if (dispatcher != null)
            {
                var request = new MvxViewModelRequest(viewModelType, parameterBundle, presentationBundle, requestedBy);  
                return dispatcher.ShowViewModel(request);
            }

            return false;
        }
    }
}
