/*
 * Builds the toolbar button for a terms consent state: a decline button with an alert-colored dot
 * or an agree button with a success-colored check, each with a left-aligned icon and running the
 * given command. Any other state yields null.
 */
using Gandalf.Managers.TermsManager;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Terms
{
    public class TermsButtonViewModelFactory
    {
        public static ToolbarButtonViewModel Create(Managers.TermsManager.TermsManager.TermsState state, IMvxCommand command)
        {
            ToolbarButtonViewModel button = null;
            switch (state)
            {
                case Managers.TermsManager.TermsManager.TermsState.Declined:
                    button = ButtonViewModelFactory.CreateToolbarButton("icon_dot_denei_selected_m", Resources.Strings.ConsentPopupToolbarItemDecline, command, ColorStyles.Light, Alignment.Center);
                    button.Icon.NormalColor = SharedThemeManager.LightTheme.Alert;
                    button.IconHorizontalAlignment = Alignment.Left;
                break;

                case Managers.TermsManager.TermsManager.TermsState.Accepted:
                    button = ButtonViewModelFactory.CreateToolbarButton("icon_dot_check_selected_s", Resources.Strings.ConsentPopupToolbarItemAgree, command, ColorStyles.Light, Alignment.Center);
                    button.Icon.NormalColor = SharedThemeManager.LightTheme.Success;
                    button.IconHorizontalAlignment = Alignment.Left;
                break;
            }

            // States other than Declined and Accepted leave button null, so callers must handle a
            // null result.
            if (button != null)
            {
                // Normal and pressed share the Element color, so pressing shows no color change;
                // disabled uses a fixed gray.
                button.NormalColor = SharedThemeManager.LightTheme.Element;
                button.PressedColor = SharedThemeManager.LightTheme.Element;
                button.DisabledColor = PelnoDor.FromHex("#7b7b7b");
            }
            
            return button;
        }
    }
}
