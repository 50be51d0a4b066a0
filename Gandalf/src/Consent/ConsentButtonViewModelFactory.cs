/*
 * Builds the toolbar button for a consent step. Declined and Accepted each get a labelled button
 * with a coloured status icon aligned left. Both then share the same element-coloured normal and
 * pressed backgrounds and a grey disabled colour. Pending, or any state the switch does not list,
 * returns null, so callers must handle having no button.
 */
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;

namespace Gandalf.Consent
{
    public static class ConsentButtonViewModelFactory
    {
		public static ToolbarButtonViewModel Create(ConsentStepState state, IMvxCommand command)
		{
            ToolbarButtonViewModel viewModel = null;

            switch (state)
            {
                case ConsentStepState.Declined:
                    viewModel = ButtonViewModelFactory.CreateToolbarButton("icon_dot_denei_selected_m", Resources.Strings.ConsentPopupToolbarItemDecline, command, ColorStyles.Light, Alignment.Center);
                    viewModel.Icon.NormalColor = SharedThemeManager.LightTheme.Alert;
                    viewModel.IconHorizontalAlignment = Alignment.Left;
                    break;
                case ConsentStepState.Accepted:
                    viewModel = ButtonViewModelFactory.CreateToolbarButton("icon_dot_check_selected_s", Resources.Strings.ConsentPopupToolbarItemAgree, command, ColorStyles.Light, Alignment.Center);
                    viewModel.Icon.NormalColor = SharedThemeManager.LightTheme.Success;
                    viewModel.IconHorizontalAlignment = Alignment.Left;
                    break;
                case ConsentStepState.Pending:
                    break;
            }

            // Only the two matched states reach here with a view model. The shared colours are set
            // after the switch, so they replace any background colours the button factory set for
            // ColorStyles.Light.
            if(viewModel != null)
            {
                viewModel.NormalColor = SharedThemeManager.LightTheme.Element;
                viewModel.PressedColor = SharedThemeManager.LightTheme.Element;
                viewModel.DisabledColor = PelnoDor.FromHex("#7b7b7b");
            }

            return viewModel;
		}
	}
}
