/*
 * Shared base for consent pages. After Init it builds a light header that also serves as the
 * wizard status, plus a light footer. EvaluateSize raises EvaluateViewSize for views to react, and
 * CancelFlow closes back to the page that launched the flow.
 */
using Common;
using Gandalf.Classes;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Core.ViewModels;
using System;

namespace Gandalf.Consent.ViewModels
{
    public abstract class BaseConsentViewModel : ConsentPageViewModel<ConsentFlowManager, ConsentFlow>
    {
        public event EventHandler EvaluateViewSize;

        public BaseConsentViewModel() : base()
        {

        }

        protected override void OnInitComplete()
        {
            base.OnInitComplete();

            Header = CreateHeader();
            Footer = FooterViewModelFactory.CreateFooter(ColorStyles.Light);

            WizardStatusViewModel = Header;
        }

        private ConsentHeaderWizardViewModel CreateHeader()
        {
            int totalSteps = 0;
            // Without flow state or consent data, the header starts with 0 steps.
            if (StateData != null && StateData.Consent != null) totalSteps = StateData.Consent.Iterator.TotalSteps;
            ConsentHeaderWizardViewModel header = WizardStatusViewModelFactory.CreateConsent(totalSteps, "icon_dot_outlined_box_xs", true);
            header.ButtonList = new System.Collections.ObjectModel.ObservableCollection<ToolbarButtonViewModel>();
            header.ShowView = false;
            header.ColorStyle = ColorStyles.Light;
            header.Title = new LabelViewModel { FontStyle = SharedThemeManager.LightTheme.FontStyles.Title, Text = Resources.Strings.ConsentPopupTitle };
            header.CurrentStep = 0;

            return header;
        }

        public void EvaluateSize()
        {
            // Invoke EventHandler event.
            if (EvaluateViewSize != null)
                EvaluateViewSize.Raise(this);
        }

        protected override void CancelFlow()
        {
            if (StateData != null)
            {
                // Launcher is used for Close before the references are dropped; clearing StateData
                // also means a later continue button on this page starts a new flow.
                Close(StateData.Launcher);
                StateDataManager = null;
                StateData.Launcher = null;
                StateData = null;
            }
            else
            {
                base.CancelFlow();
            }
        }
    }
}
