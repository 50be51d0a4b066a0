/*
 * Startup rule that opens WhatsNewViewPagerViewModel when the use case forces the what's-new
 * screen. It registers the screen as shown, then navigates with a true NavigationParameter<bool>.
 */
using Gandalf.ViewModels;
using System.Threading.Tasks;
using Gandalf.ViewModels.WhatsNew;
using MvvmCross.Core.Navigation;


namespace Gandalf.Managers.StartupManager.Rules
{
	public class WhatsNewScreenRule : ShowViewRule<WhatsNewViewPagerViewModel>
	{
		readonly IGetWhatsNewUseCase _getWhatsNewUseCase;
        readonly IRegisterShownWhatsNewScreenUseCase _registerShownWhatsNewScreenUseCase;

        public WhatsNewScreenRule(IGetWhatsNewUseCase getWhatsNewUseCase,
                                      IRegisterShownWhatsNewScreenUseCase registerShownWhatsNewScreenUseCase)
		{
			_getWhatsNewUseCase = getWhatsNewUseCase;
			_registerShownWhatsNewScreenUseCase = registerShownWhatsNewScreenUseCase;
		}

        /// <summary>
        /// Same negation as the dialog rule, applied to ForceWhatsNew. ShowInDemoMode and Continue
        /// keep the base defaults of true and false.
        /// </summary>
        public override bool IsMatch => !(_getWhatsNewUseCase.Execute().ForceWhatsNew == false);

        public override Task<bool> Execute()
        {
            _registerShownWhatsNewScreenUseCase.Execute();
            return base.Execute();
        }

        /// <summary>
        /// A new parameter object is created on each read; base.Execute passes it to
        /// NavigationHelper.ShowViewModel.
        /// </summary>
        protected override object ParametersValues => new NavigationParameter<bool>(true);
	}
}
