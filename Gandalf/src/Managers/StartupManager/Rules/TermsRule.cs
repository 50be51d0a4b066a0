/*
 * Startup rule that shows the terms view whenever terms are not accepted and is skipped in demo
 * mode. Execute first resets the stored state to Unknown, which clears an earlier decline.
 */
using System.Threading.Tasks;
using Gandalf.Managers.TermsManager;
using Gandalf.ViewModels.Terms;

namespace Gandalf.Managers.StartupManager.Rules
{
	public class TermsRule : ShowViewRule<TermsViewModel>
	{
		private readonly ITermsManager _termsManager;

		public TermsRule(ITermsManager termsManager)
		{
			_termsManager = termsManager;
		}

		public override bool ShowInDemoMode => false;

		public override bool IsMatch => !_termsManager.IsTermsAccepted();

		public override Task<bool> Execute()
		{
			_termsManager.ResetTerms();
			return base.Execute();
		}
	}
}
