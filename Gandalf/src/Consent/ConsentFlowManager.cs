/*
 * Starts consent flows keyed by a new Guid and stamps each with its local creation time and the
 * view model that launched it. A null launcher throws before any flow is created.
 */
using System;
using Gandalf.Classes;
using MvvmCross.Core.ViewModels;

namespace Gandalf.Consent
{
	public class ConsentFlowManager : NavigationStateManager<Guid, ConsentFlow>
	{
		public ConsentFlow StartNewConsentFlow(IMvxViewModel launcher)
		{
			if (launcher == null) throw new ArgumentNullException("launcher");
			var flow = StartNew(Guid.NewGuid());
			flow.CreatedDate = DateTimeOffset.Now;
			flow.Launcher = launcher;
			return flow;
		}
	}
}
