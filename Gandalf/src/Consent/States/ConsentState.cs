/*
 * Base for the consent states. Each keeps the owning context and the consent manager taken from
 * the singleton registry, and Enter, StepState and Exit do nothing unless a state overrides them.
 */
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Model;
using Model.Consent;
using MvvmCross.Platform;

namespace Gandalf.Consent.States
{
	public abstract class ConsentState : IConsentState
    {
		protected ConsentContext _consentContext;
		protected readonly IConsentManager _consentManager;

		public ConsentState(ConsentContext consentContext)
		{
			_consentContext = consentContext;
			// Result blocks the constructor until the singleton lookup has finished.
			_consentManager = Common.Singleton.Get<IConsentManager>().Result;
		}
		public virtual void Enter() {}
		public virtual void StepState(ConsentStepState state) {}
		public virtual void Exit() {}

	    protected ConsentResponse CreateConsentResponse()
        {
	        var response = new ConsentResponse((IConsentContext) _consentContext);
	        return response;
        }
    }
}
