/*
 * Navigation state manager for the nudging flow, with an optional state-change handler.
 */
using System;

using Gandalf.Classes;

namespace Gandalf.ViewModels.Nudging
{
	public class NudgingStateManager : NavigationStateManager<Guid, NudgingState>
	{
        public INudginStateChangedHandler StateChangedHandler { get; set; }
	}
}
