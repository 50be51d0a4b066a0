/*
 * Shows a welcome dialog that asks whether the user wants the onboarding pages. Either answer
 * records the choice with GuidingTipsTracker and starts nudging by saving a timestamp and an
 * active status in user settings. Accepting also opens OnBoardingViewPagerViewModel.
 */
using Common;
using MvvmCross.Core.ViewModels;
using Persistence;
using Gandalf.Commands;
using Gandalf.ViewModels.OnBoarding;
using System;
using System.Globalization;
using Common.Tracking;
using Resources;

namespace Gandalf.ViewModels
{
    public class OnboardingDialog : MvxViewModel
    {
        private IPersistenceManager persistenceManager;

        public async void ShowOnboardingDialog()
        {
            // The button handlers use persistenceManager, so it is resolved before the dialog
            // is opened; the "shown" flag is stored after it.
            persistenceManager = await global::Common.Singleton.Get<IPersistenceManager>(); 
            DialogButtonViewModel yesPlease = DialogViewModelInitArguments.CreateDefaultButton(Strings.NudgingIntro1YesButton, new MvxCommand(OnBoardingYesPlease));
            DialogButtonViewModel noThanks = DialogViewModelInitArguments.CreateDefaultButton(Strings.ConsentPopupButtonNoThanks, new MvxCommand(OnBoardingNoThanks));
            DialogViewModel.ShowDialog(Strings.WelcomeTitle, Strings.HelpOnboardingScreenBodyShort, new DialogButtonViewModel[2] { noThanks, yesPlease });
            // The shown flag is stored as soon as the dialog opens, whatever the answer;
            // FlushUserSettings runs only when a button is pressed.
            persistenceManager.SetUserSetting("settings.nboarding.shown", true);
        }

        private void OnBoardingNoThanks()
        {
            GuidingTipsTracker.ReceiveOnBoarding(false);
            KickOffNudgingProcess();
        }

        private void OnBoardingYesPlease()
        {
            GuidingTipsTracker.ReceiveOnBoarding(true);
            ShowViewModel<OnBoardingViewPagerViewModel>(null, null);
            KickOffNudgingProcess();
        }

        private void KickOffNudgingProcess()
        {
            // The start time is written in UTC with the invariant culture, so it reads back the
            // same under any locale.
            persistenceManager.SetUserSetting("settings.nudging.time.stamp", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
            persistenceManager.SetUserSetting("settings.nudging.status", true);
            persistenceManager.FlushUserSettings();
        }
    }
    
}
