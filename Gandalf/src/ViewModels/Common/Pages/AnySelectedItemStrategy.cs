/*
 * Allows navigation once at least one selectable element is selected and does not block navigation
 * on its own.
 */
using System.Collections.Generic;
using System.Linq;
using Common;

namespace Gandalf.ViewModels.Common.Pages
{
    public class AnySelectedItemStrategy : AbstractSelectedItemStrategy
    {
        public AnySelectedItemStrategy(System.Func<IEnumerable<PageElementViewModel>> elementsProvider) : base(elementsProvider)
        {
        }

        protected override bool IsNavigationBlocked(IEnumerable<PageElementViewModel> elements)
        {
            // Any returns false on an empty sequence, so a page with no selectable elements stays
            // blocked. One selected, non-blocking element is enough to unblock it.
            return !(elements.Any(x => x is ISelectableItemPageElement && (x as ISelectableItemPageElement).IsSelected && !x.BlocksNavigation));
        }
    }
}
