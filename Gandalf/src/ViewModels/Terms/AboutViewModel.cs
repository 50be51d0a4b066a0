/*
 * Shows the About page through the HtmlPageViewModel base, with the about header title and legal
 * body text, and exposes a command that opens the cloud settings screen.
 */
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.More;
using MvvmCross.Core.ViewModels;
using Common.Tracking;

namespace Gandalf.ViewModels.Terms
{
    public class AboutViewModel : HtmlPageViewModel
    {
        private IMvxCommand showCloudSettings;

        public AboutViewModel()
            : base(Resources.Strings.AboutHeaderTitle, Resources.StringsLegal.AboutBody, true, false)
        {
            showCloudSettings = new MvxCommand(() => ShowViewModel<CloudSettingsViewModel>());
            // Records an "About" navigation event every time this view model is constructed.
            NavigationTracker.Navigation("About");
        }

        public IMvxCommand ShowCloudSettings
        {
            get { return showCloudSettings; }
            // SetProperty notifies bound views when the command is replaced.
            set { SetProperty(ref showCloudSettings, value); }
        }
    }
}
