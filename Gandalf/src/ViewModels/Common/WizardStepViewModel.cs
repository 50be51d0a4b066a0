/*
 * Wraps the icon of one wizard step, built once from the given name in the light theme's Element
 * colour; outside code cannot replace it.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    using Resources;

    public class WizardStepViewModel : MvxViewModel
    {
        public WizardStepViewModel(string icon)
        {
            Icon = new IconViewModel
            {
                IconName = icon,
                NormalColor = SharedThemeManager.LightTheme.Element
            };
        }

        public IconViewModel Icon { get; private set; }
    }
}
