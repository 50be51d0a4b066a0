/*
 * Combines several blocking strategies so that navigation is blocked as soon as any one of them
 * blocks it.
 */
using System;
using System.Collections.Generic;

namespace Gandalf.ViewModels.Common.Pages
{
    public class CompositeNavigationBlockedStrategy : INavigationBlockedStrategy
    {
        readonly IEnumerable<INavigationBlockedStrategy> strategies;

        public CompositeNavigationBlockedStrategy(IEnumerable<INavigationBlockedStrategy> strategies)
        {
            if (strategies == null) throw new ArgumentNullException(nameof(strategies));
            this.strategies = strategies;
        }

        public bool IsNavigationBlocked()
        {
            // The sequence is enumerated anew on each call and stops at the first strategy that
            // blocks. An empty sequence therefore yields false, meaning not blocked.
            foreach (var strategy in strategies)
            {
                if (strategy.IsNavigationBlocked()) return true;
            }
            return false;
        }
    }
}
