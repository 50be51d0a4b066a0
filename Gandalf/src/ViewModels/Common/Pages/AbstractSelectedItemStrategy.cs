/*
 * Decides whether navigation is blocked by fetching the current page elements on each call and
 * handing them to a subclass rule. A null result from the provider is treated as an empty
 * sequence.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Gandalf.ViewModels.Common.Pages
{
    public abstract class AbstractSelectedItemStrategy : INavigationBlockedStrategy
    {
        readonly Func<IEnumerable<PageElementViewModel>> elementsProvider;

        protected AbstractSelectedItemStrategy(Func<IEnumerable<PageElementViewModel>> elementsProvider)
        {
            // The provider is required up front, so IsNavigationBlocked never has to guard against
            // a missing delegate.
            if (elementsProvider == null) throw new ArgumentNullException(nameof(elementsProvider));
            this.elementsProvider = elementsProvider;
        }

        public bool IsNavigationBlocked()
        {
            // The provider is called on every check, so the answer always reflects the elements as
            // they are now.
            var elements = elementsProvider() ?? Enumerable.Empty<PageElementViewModel>();
            return IsNavigationBlocked(elements);
        }


        protected abstract bool IsNavigationBlocked(IEnumerable<PageElementViewModel> elements);
    }
}
