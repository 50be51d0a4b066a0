/*
 * Decides whether a page offers going back and closing by looking through its toolbar button lists
 * for buttons with particular icon names. A null page counts as allowing both. Header and
 * wizard-status lists are searched for back and close buttons, and the footer list only for a
 * previous button. Each check goes through FindButton, which returns the first button whose icon
 * name matches exactly.
 */
using System.Collections.Generic;
using System.Linq;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Droid
{
    /// <summary>
    /// Determines whether the current page offers going back or closing.
    /// </summary>

    public class DroidActivityViewModel : MvxViewModel
    {
        /// <summary>
        /// Back is allowed when a back icon is in the header or wizard-status list, or a previous
        /// icon is in the footer. When both header and wizard status exist, the wizard-status
        /// result replaces the header's.
        /// </summary>
        public bool CanGoBack(PageViewModelBase viewModel)
        {
            if (viewModel == null)
                return true;

            var goBackDefined = false;
            var previousDefined = false;
            if (viewModel.Header != null)
            {
                goBackDefined = ContainsBackButton(viewModel.Header.ButtonList);
            }

            if (viewModel.WizardStatusViewModel != null)
            {
                goBackDefined = ContainsBackButton(viewModel.WizardStatusViewModel.ButtonList);
            }

            if (viewModel.Footer != null)
            {
                previousDefined = ContainsPreviousButton(viewModel.Footer.ButtonList);
            }

            return goBackDefined || previousDefined;
        }

        /// <summary>
        /// The header list is checked first and decides alone when present. The wizard-status list
        /// is used only without a header, and false results when neither exists.
        /// </summary>
        public bool CanClose(PageViewModelBase viewModel)
        {
            if (viewModel == null)
                return true;

            if (viewModel.Header != null)
            {
                return ContainsCloseButton(viewModel.Header.ButtonList);
            }

            if (viewModel.WizardStatusViewModel != null)
            {
                return ContainsCloseButton(viewModel.WizardStatusViewModel.ButtonList);
            }

            return false;
        }

        private bool ContainsCloseButton(IEnumerable<ToolbarButtonViewModel> buttonList)
        {
            var button = FindButton(buttonList, "icon_close_m");
            return button != null;
        }

        private bool ContainsBackButton(IEnumerable<ToolbarButtonViewModel> buttonList)
        {
            var button = FindButton(buttonList, "icon_arrow_back_m");
            return button != null;
        }

        private bool ContainsPreviousButton(IEnumerable<ToolbarButtonViewModel> buttonList)
        {
            var button = FindButton(buttonList, "icon_arrow_left_circle_s");
            return button != null;
        }

        private ButtonViewModel FindButton(IEnumerable<ToolbarButtonViewModel> buttonList, string iconName)
        {
            // Buttons with no icon are skipped. Names are compared with ordinal, case-sensitive
            // string equality.
            return buttonList.FirstOrDefault(x => x.Icon != null && x.Icon.IconName == iconName);
        }
    }
}
