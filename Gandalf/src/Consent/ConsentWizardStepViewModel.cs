/*
 * Picks the icon name and color that a consent wizard step shows for a given consent state,
 * writing them onto the step's Icon each time UpdateStepState is called.
 */
using Gandalf.ViewModels.Common;
using Model;

namespace Gandalf.Consent
{
	public class ConsentWizardStepViewModel : WizardStepViewModel
	{
		/// <summary>
		/// Pending, NeedsReAsk and any unlisted state all use this icon; Pending and unlisted
		/// states also share a color, so they look the same.
		/// </summary>
		const string UnknownIconName = "progress_1";
        const string AcceptedIconName = "icon_dot_check_box_xs";
        const string DeclinedIconName = "icon_dot_denei_box_xs";

		public ConsentWizardStepViewModel(string icon) : base(icon)
		{

		}

        /// <summary>
        /// Each state maps to an icon and color; NeedsReAsk reuses the unknown icon with a
        /// different color.
        /// </summary>
        public void UpdateStepState(ConsentStepState state)
        {
            switch (state)
            {
                case ConsentStepState.Pending:
                    Icon.IconName = UnknownIconName;
                    Icon.NormalColor = SharedThemeManager.LightTheme.Element;
                    break;
                case ConsentStepState.Declined:
                    Icon.IconName = DeclinedIconName;
                    Icon.NormalColor = SharedThemeManager.LightTheme.Brand;
                    break;
                case ConsentStepState.Accepted:
                    Icon.IconName = AcceptedIconName;
                    // Accepted is the only state whose color is a fixed hex value rather than a
                    // color taken from SharedThemeManager.LightTheme.
                    Icon.NormalColor = PelnoDor.FromHex("77BB00");
                    break;
                case ConsentStepState.NeedsReAsk:
                    Icon.IconName = UnknownIconName;
                    Icon.NormalColor = SharedThemeManager.LightTheme.ElementDialog;
                    break;
                // Any unlisted state is shown like Unknown.
                default:
                    Icon.IconName = UnknownIconName;
                    Icon.NormalColor = SharedThemeManager.LightTheme.Element;
                    break;
            }
        }
    }
}
