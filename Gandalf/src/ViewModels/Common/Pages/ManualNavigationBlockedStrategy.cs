/*
 * A blocking strategy whose state is set by hand rather than derived from the elements, with a
 * callback to report each change.
 */
using System;

namespace Gandalf.ViewModels.Common.Pages
{
    public class ManualNavigationBlockedStrategy : INavigationBlockedStrategy
    {
        /// <summary>
        /// May be null, which is why the setter below invokes it with the null-conditional
        /// operator.
        /// </summary>
        System.Action navigationChangedCallback;

        public ManualNavigationBlockedStrategy(System.Action navigationChangedCallback)
        {
            this.navigationChangedCallback = navigationChangedCallback;
        }



        bool isNavigationBlockedValue = false;
        public bool IsNavigationBlockedValue
        {
            get { return isNavigationBlockedValue; }
            // The callback fires on every assignment, even when the new value equals the old one.
            // The caller is expected to re-query the page's navigation state from within that
            // callback.
            set
            {
                isNavigationBlockedValue = value;
                navigationChangedCallback?.Invoke();
            }
        }


        public bool IsNavigationBlocked() => IsNavigationBlockedValue;

    }
}
