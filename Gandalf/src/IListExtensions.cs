/*
 * Lazily filters a non-generic list down to its ToolbarButtonViewModel items, keeping their order.
 */
using System.Collections;
using System.Collections.Generic;
using Gandalf.ViewModels.Common;

namespace Gandalf
{
    public static class IListExtensions
    {
        public static IEnumerable<ToolbarButtonViewModel> AsToolbarButtonViewModelEnumerable(this IList items)
        {
            // Runs only as the result is enumerated; other types and nulls are skipped, since 'is'
            // is false for null.
            foreach (var item in items)
            {
                if (item is ToolbarButtonViewModel)
                    yield return item as ToolbarButtonViewModel;
            }
        }
    }
}
