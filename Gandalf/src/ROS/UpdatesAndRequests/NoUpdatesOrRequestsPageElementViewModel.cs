/*
 * Builds the placeholder card shown when a list of updates and requests is empty. The constructor
 * selects the texts from the NoUpdatesType and the hearing instrument connection. For the open
 * list it keeps the default texts and adds a request-help button only when the instruments are
 * connected. For the closed list it swaps in the closed-list header and message. A disconnected
 * state then blanks the message in either case. Tapping the help button stores the root view model
 * in RsrFlowManager and opens the RSR launch view. The fonts are read from the light theme once,
 * when the type is first used.
 */
using Gandalf.ROS.Common;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Core.ViewModels;
using Resources;

namespace Gandalf.ROS.UpdatesAndRequests
{
    public class NoUpdatesOrRequestsPageElementViewModel : PageElementViewModel
    {
        /// <summary>
        /// These static fields are read from the theme once per process, so a later change to the
        /// theme does not reach this card.
        /// </summary>
        private static readonly FontStyle HeaderFont = CreateHeaderFont();
        private static readonly FontStyle MessageFont = CreateMessageFont();
        private static readonly FontStyle ButtonFont = CreateButtonFont();
        private ButtonViewModel requestHelpButton;
        /// <summary>
        /// The header and message defaults are the open-list texts. The constructor replaces them
        /// only for the closed list.
        /// </summary>
        private LabelViewModel header = new LabelViewModel { FontStyle = HeaderFont, Text = Strings.RemoteOptimizationRFXInstallNewFittingNonAvailableNoPreviousRequests };
        private LabelViewModel message = new LabelViewModel { FontStyle = MessageFont, Text = Strings.RemoteOptimizationRFXInstallNewFittingNonAvailableLabelNoPreviousRequests };

        /// <summary>
        /// RootViewModel is assigned first because CreateRequestHelpButton captures it in the
        /// button's command.
        /// </summary>
        public NoUpdatesOrRequestsPageElementViewModel(IMvxViewModel rootViewModel, NoUpdatesType type, bool areHisConnected)
        {
            this.RootViewModel = rootViewModel;

            // Any other enum value keeps the default texts and adds no button.
            switch (type)
            {
                case NoUpdatesType.NoOpenUpdatesAndRequests:
                    if (areHisConnected)
                    {
                        this.requestHelpButton = CreateRequestHelpButton();
                    }
                    break;
                case NoUpdatesType.NoClosedUpdatesAndRequests:
                    this.header.Text = Strings.RemoteOptimizationRFXNonClosedAvailableNoRequests;
                    this.message.Text = Strings.RemoteOptimizationRFXNonClosedAvailableLabelNoRequests;
                    break;
            }

            // This runs after the switch, so a disconnected state empties the message for both
            // types while the header stays. For example, NoClosedUpdatesAndRequests with no
            // connection gives the closed header, an empty message and no button.
            if (!areHisConnected)
            {
                this.message.Text = string.Empty;
            }
        }

        public LabelViewModel Header
        {
            get { return this.header; }
            set { this.SetProperty(ref this.header, value); }
        }

        public LabelViewModel Message
        {
            get { return this.message; }
            set { this.SetProperty(ref this.message, value); }
        }

        public ButtonViewModel RequestHelpButton
        {
            get { return this.requestHelpButton; }
            set { this.SetProperty(ref this.requestHelpButton, value); }
        }

        public IMvxViewModel RootViewModel { get; private set; }

        private static FontStyle CreateHeaderFont()
        {
            return SharedThemeManager.LightTheme.FontStyles.HeaderCenter;
        }

        private static FontStyle CreateMessageFont()
        {
            return SharedThemeManager.LightTheme.FontStyles.BodyLeft;
        }

        private static FontStyle CreateButtonFont()
        {
            // The help button label uses the theme's active smart-button style with its weight set
            // to bold.
            var fs = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter;
            fs.Weight = "Bold";
            return fs;
        }


        /// <summary>
        /// The root view model is captured when the button is built. On each tap it is written to
        /// RsrFlowManager before the navigation call.
        /// </summary>
        private static IMvxCommand CreateRequestHelpTap(IMvxViewModel root)
        {
            return new MvxCommand(() => {
                                      RsrFlowManager.RsrRequestFromEmptyRootViewModel = root;
                                      NavigationHelper.ShowViewModel<RSR.LaunchViewModel>();
                                  });
        }

        private ButtonViewModel CreateRequestHelpButton()
        {
            var model = new ButtonViewModel {
                Label = new LabelViewModel() {FontStyle = ButtonFont, Text = Strings.RemoteOptimizationRFXInstallNewFittingNonAvailableButtonNoPreviousRequests},
                Click = CreateRequestHelpTap(this.RootViewModel),
                Enabled = true,
            };

            //  To be compatible with all smart themes
            model.BorderColor = SharedThemeManager.LightTheme.Divider;
            // Sets the divider-coloured border, a 1-point width and a 4-point corner radius
            // explicitly, so the button gets the same outline under every theme.
            model.BorderWidth = 1.0f;
            model.BorderCornerRadius = 4.0f;
            model.ShowBorder = true;

            return model;
        }
    }
}
