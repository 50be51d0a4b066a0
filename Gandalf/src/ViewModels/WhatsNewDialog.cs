/*
 * Shows a What's New dialog with a decline and an accept button, reusing the onboarding button
 * captions. Accepting opens the WhatsNewViewPagerViewModel pages; the decline handler does nothing
 * further.
 */
using Gandalf.ViewModels.OnBoarding;
using Gandalf.ViewModels.WhatsNew;
using MvvmCross.Core.ViewModels;
using Resources;

namespace Gandalf.ViewModels
{
    public class WhatsNewDialog : MvxViewModel
    {
        IRegisterShownWhatsNewScreenUseCase registerShownWhatsNewScreenUseCase;

        public void ShowWhatsNewDialog()
        {
            DialogButtonViewModel yesPlease = DialogViewModelInitArguments.CreateDefaultButton(Strings.NudgingIntro1YesButton, new MvxCommand(OnBoardingYesPlease));
            DialogButtonViewModel noThanks = DialogViewModelInitArguments.CreateDefaultButton(Strings.ConsentPopupButtonNoThanks, new MvxCommand(OnBoardingNoThanks));
            // The buttons are passed decline first and accept second, the same order the
            // onboarding dialog uses.
            DialogViewModel.ShowDialog(Strings.WhatsNewDialogHeader, Strings.WhatsNewDialogBody, new DialogButtonViewModel[2] { noThanks, yesPlease });

        }

        private void OnBoardingNoThanks()
        {

        }

        private void OnBoardingYesPlease()
        {
            ShowViewModel<WhatsNewViewPagerViewModel>(null, null);
        }
    }
}
