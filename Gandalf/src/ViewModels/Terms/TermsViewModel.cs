/*
 * Shows the terms and conditions as HTML decoded from an embedded Base64 string, and records the
 * user's accept or decline. The constructor wires the accept and decline commands, then Init picks
 * between footer buttons and a hidden footer from the terms state, builds the header, decodes the
 * body, inserts the version text and starts loading the page items. Both commands follow the same
 * scroll rule. Accepting records acceptance and asks the startup manager for the next view.
 * Declining records the decline, switches the hearing model into demo mode and also moves on.
 */
using Gandalf.Classes;
using Gandalf.Managers;
using Gandalf.Managers.TermsManager;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;
using Model;
using MvvmCross.Core.Navigation;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Plugin.DeviceInfo;
using Resources;

using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Gandalf.ViewModels.Terms
{
    public class TermsViewModel : PageViewModelBase
    {
        /// <summary>
        /// Set to false by Init when the terms are already accepted, and by CreateHeader when they
        /// are accepted or declined.
        /// </summary>
        public bool ShowFooter { get; set; } = true;

        string htmlContent;
        IHearingModel _hearingModel;
        private readonly ITermsManager TermsManager;

        protected IMvxCommand DeclineStepCommand
        {
            get;
            private set;
        }

        protected IMvxCommand AcceptStepCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Base64 text that Init decodes as UTF-8 into the HTML body.
        /// </summary>
        string html64 = Resources.StringsLegal.TermsAndConditionsBody;
        string placeholder1 = "[--SWVERSION--]";

        public TermsViewModel(IHearingModel hearingModel, ITermsManager termsManager)
        {
            this._hearingModel = hearingModel;
            this.TermsManager = termsManager;

            AskForConsent = true;

            DeclineStepCommand = new MvxCommand(DeclineStep, CanDeclineStep);
            AcceptStepCommand = new MvxCommand(AcceptStep, CanAcceptStep);

            // Init runs before the scroll flags below are assigned, so those two assignments fix
            // the starting scroll state after the header, footer and content exist.
            Init();


            // With scrolling required and the view not at the bottom, both CanExecute checks
            // return false, so the accept and decline buttons start disabled until
            // IsScrollAtBottom turns true.
            IsScrollNecesarry = true;
            IsScrollAtBottom = false;

            global::Common.Tracking.NavigationTracker.Navigation("TermsAndConditions");
        }

        private void Init()
        {
            // When the terms are already accepted no footer is created; the page only shows the
            // content and, through CreateHeader, a close button.
            if (TermsManager.IsTermsAccepted())
            {
                ShowFooter = false;
            }
            else
            {
                Footer = CreateFooter();
            }
            Header = CreateHeader();

            byte[] bytes = Convert.FromBase64String(html64);
            var appInfo = Mvx.GetSingleton<IAppInfo>();

            string font = Resources.CommonConfig.FontName;

            // An app version of 2.3.0 with build year Y gives "2.3.0, ©Y", which replaces the
            // placeholder. The body is then wrapped in a font tag whose face attribute is the
            // configured font name, inserted without quotes.
            string ver = string.Format("{0}, ©{1}", appInfo.AppVersion, BuildInfo.TimeStampUtc.Year);

            //Added html tags...
            htmlContent = "<font face=" + font + ">" + System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length)
                                                                              .Replace(placeholder1, ver)  + "</font>";
            // The load task is not awaited, so Init returns while CreateItemsAsync still runs.
            var t = LoadDataAsync();
        }

        /// <summary>
        /// Records acceptance. On Android the view closes before the startup manager shows the next
        /// view; on other platforms it closes after that call.
        /// </summary>
        void AcceptStep()
        {
            TermsManager.AcceptTerms();

            if (CrossDeviceInfo.Current.Platform == Plugin.DeviceInfo.Abstractions.Platform.Android)
                Close(this);

            Mvx.GetSingleton<IStartupManager>().ShowNextViewIfRequired();

            if (CrossDeviceInfo.Current.Platform != Plugin.DeviceInfo.Abstractions.Platform.Android)
                Close(this);

            global::Common.Tracking.TermsAndConditionTracker.EnterFrom("FromOnboarding");
        }

        /// <summary>
        /// Returns false only when scrolling is required and the view has not reached the bottom;
        /// in every other case it returns true.
        /// </summary>
        bool CanAcceptStep()
        {
            if (IsScrollNecesarry)
            {
                if (IsScrollAtBottom)
                {
                    return true;
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Records the decline, switches into demo mode and shows the next startup view before
        /// closing, on every platform.
        /// </summary>
        void DeclineStep()
        {
            TermsManager.DeclineTerms();
            SetInDemoMode();
            Mvx.GetSingleton<IStartupManager>().ShowNextViewIfRequired();
            Close(this);

            global::Common.Tracking.TermsAndConditionTracker.Close("Reason");
        }

        /// <summary>
        /// Applies the same rule as CanAcceptStep, so the two buttons become enabled together.
        /// </summary>
        bool CanDeclineStep()
        {
            if (IsScrollNecesarry)
            {
                if (IsScrollAtBottom)
                {
                    return true;
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The header starts hidden. Once the terms are accepted or declined it gains a close
        /// button and the footer is flagged hidden, so the screen can then only be dismissed.
        /// </summary>
        WizardStatusViewModel CreateHeader()
        {
            WizardStatusViewModel header = WizardStatusViewModelFactory.Create(0, "progress_1", true);
            header.ShowView = false;
            header.ColorStyle = ColorStyles.Light;
            if (TermsManager.IsTermsAcceptedOrDeclined())
            {
                header.AddCloseButton(this);
                ShowFooter = false;
            }
            header.Title = new LabelViewModel() { FontStyle = SharedThemeManager.LightTheme.FontStyles.Title, Text = Strings.EntryflowTitleTermsOfUse };
            return header;
        }

        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            var elements = new PageElementViewModel[]
            {
                    new DividerPageElementViewModel(){Height = 10, IndentationLevel = -1, BackgroundColor = RosStylingHelper.MessageBackgroundColor},
                    HtmlMessagePageElementViewModel.CreateDefaultWithText(null, htmlContent)
            };

            return Task.FromResult(elements);
        }

        FooterViewModel CreateFooter()
        {
            FooterViewModel footer = FooterViewModelFactory.CreateFooter(ColorStyles.Light);
            // Decline is added before Accept, and each button is built from its terms state and
            // bound to the matching command.
            footer.AddButton(TermsButtonViewModelFactory.Create(Gandalf.Managers.TermsManager.TermsManager.TermsState.Declined, DeclineStepCommand));
            footer.AddButton(TermsButtonViewModelFactory.Create(Gandalf.Managers.TermsManager.TermsManager.TermsState.Accepted, AcceptStepCommand));
            return footer;
        }

        protected override ObservableCollection<PageElementViewModel> Elements
        {
            get
            {
                return PageElements;
            }
        }

        /// <summary>
        /// Builds a close-icon toolbar button whose command always allows execution and runs
        /// CancelFlow.
        /// </summary>
        ToolbarButtonViewModel CreateCancelButton(Alignment alignment = Alignment.Right)
        {
            var cmd = new Common.Pages.SimplePageButtonCommand(m => { CancelFlow(); }, m => true);
            var _icon = new IconViewModel() { IconName = "icon_close_m", NormalColor = SharedThemeManager.LightTheme.Element };
            return CreateButton(cmd, null, _icon, ToolbarButtonType.Cancel, alignment);
        }

        ToolbarButtonViewModel CreateButton(Common.Pages.PageButtonCommand cmd, LabelViewModel label = null, IconViewModel icon = null, ToolbarButtonType type = ToolbarButtonType.Standard, Alignment alignment = Alignment.Default, Alignment iconAlignment = Alignment.Left)
        {
            // At least one of label or icon must be given; passing neither throws
            // InvalidOperationException.
            if (label == null && icon == null)
                throw new InvalidOperationException("Creating a page button without either a label or an icon is not allowed");

            ToolbarButtonViewModel vm = new ToolbarButtonViewModel()
            {
                ButtonType = type,
                Click = cmd,
                HorizontalAlignment = alignment,
                Label = label,
                Icon = icon,
                IconHorizontalAlignment = iconAlignment
            };
            return vm;
        }

        /// <summary>
        /// Sets DemoMode on the hearing model injected through the constructor; DeclineStep calls
        /// this right after recording the decline.
        /// </summary>
        private void SetInDemoMode()
        {
            _hearingModel.DemoMode = true;
        }
    }
}
