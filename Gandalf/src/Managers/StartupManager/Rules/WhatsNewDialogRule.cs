/*
 * Startup rule that opens the what's-new dialog when the use case says to show it. It records the
 * screen as shown before creating the dialog, and it runs in demo mode too.
 */
using Gandalf.ViewModels;
using System.Threading.Tasks;
using MvvmCross.Core.Navigation;

namespace Gandalf.Managers.StartupManager.Rules
{
	public class WhatsNewDialogRule : IRule
	{
		readonly IGetWhatsNewUseCase _getWhatsNewUseCase;
		readonly IRegisterShownWhatsNewScreenUseCase _registerShownWhatsNewScreenUseCase;

        public WhatsNewDialogRule(IGetWhatsNewUseCase getWhatsNewUseCase,
                                      IRegisterShownWhatsNewScreenUseCase registerShownWhatsNewScreenUseCase)
		{
			_getWhatsNewUseCase = getWhatsNewUseCase;
			_registerShownWhatsNewScreenUseCase = registerShownWhatsNewScreenUseCase;
		}

		public bool ShowInDemoMode => true;

		/// <summary>
		/// True unless ShowWhatsNew is false; if that property is a nullable bool, null also
		/// matches. The use case runs on every IsMatch read.
		/// </summary>
		public bool IsMatch => !(_getWhatsNewUseCase.Execute().ShowWhatsNew == false);

		public bool Continue => false;

		public Task<bool> Execute()
		{
			// Registers the screen as shown before the dialog is created and shown.
			_registerShownWhatsNewScreenUseCase.Execute();
			var dialog = new WhatsNewDialog();
			dialog.ShowWhatsNewDialog();
			return Task.FromResult(true);
		}
	}
}
