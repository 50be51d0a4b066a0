/*
 * Blocks navigation unless every selectable element is selected and none of them blocks navigation
 * itself. Elements that are not selectable are ignored entirely.
 */
using System.Collections.Generic;
using Common;
using System.Linq;

namespace Gandalf.ViewModels.Common.Pages
{
    public class AllItemsSelectedStrategy : AbstractSelectedItemStrategy
    {
        public AllItemsSelectedStrategy(System.Func<IEnumerable<PageElementViewModel>> elementsProvider) : base(elementsProvider)
        {
        }

        protected override bool IsNavigationBlocked(IEnumerable<PageElementViewModel> elements)
        {
            // All returns true on an empty filtered set, so a page with no selectable elements is
            // never blocked. With three selectable elements where one is unselected, All is false
            // and navigation is blocked.
            return !(elements.Where(x => x is ISelectableItemPageElement).All(x => (x as ISelectableItemPageElement).IsSelected && !x.BlocksNavigation));
        }
    }
}
