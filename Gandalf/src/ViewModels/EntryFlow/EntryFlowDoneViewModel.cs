/*
 * Shows the final entry-flow screen as wizard step 3, with the thanks title, a single centered end
 * button and the connection check mark enabled. Its OnInit replaces the base version, so no
 * discover-state refresh runs here.
 */
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;

namespace Gandalf.ViewModels.EntryFlow
{
    /// <summary>
    /// Done
    /// </summary>
    public class EntryFlowDoneViewModel : EntryFlowProgressBaseViewModel
    {
        public LabelViewModel TitleLabelModel
        {
            // A new label is built on every read.
            get { return new LabelViewModel { Text = Resources.Strings.GCConnectingHeaderThanks.ToUpper(), FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyCentered }; }
        }

        protected override void OnInit()
        {
            this.Buttons.Add(this.CreateEndEntryFlowButton(Alignment.Center));									  
            SetupDoneState();
        }

        protected override void SetupHeaderAndFooter()
        {
            HeaderTitle = Resources.Strings.GCTitle;
            this.WizardStatus.CurrentStep = 3;			
        }

        /// <summary>
        /// Sets up the view state on Done state
        /// </summary>
        void SetupDoneState()
        {
            this.connectionViewModel.EnableCheckMark = true;
        }

    }
}
