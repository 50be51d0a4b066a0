/*
 * Backs a dialog where the user chooses how the hearing aids are powered, small or rechargeable
 * batteries, to pick which reboot video plays. The constructor sets fixed label texts, theme
 * colours and three commands. The two choice commands set PlayHI and PlayRHI to opposite values,
 * so at most one of them is true after a selection. The close command closes this view model
 * itself.
 */
using MvvmCross.Core.ViewModels;
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels.EntryFlow
{
    public class EntryFlowRebootVideoOptionsViewModel : MvxViewModel
    {
        /// <summary>
        /// Default video names that the view reads through RHIVideo and HIVideo.
        /// </summary>
        private string rHIVideo = "rhi_reboot";
        private string hIVideo = "hi_reboot";



        public IMvxCommand CloseViewCommand { get; private set; }

        /// <summary>
        /// The commands are stored directly in their backing fields. No change notification is
        /// raised for them, so the view reads them on its first binding.
        /// </summary>
        public EntryFlowRebootVideoOptionsViewModel()
        {
            Header = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.HeaderCenter
                , Text = "Select the way how your hearing aids are powered"
            };

            HIDescriptiveText = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyCentered
                , Text = "Small batteries"
            };

            RHIDescriptiveText = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyCentered
                , Text = "Rechargeable batteries"
            };

            BackgroundColor = SharedThemeManager.LightTheme.BackgroundDialog;
            ButtonColor = SharedThemeManager.LightTheme.Brand;
            // Passes this instance to Close, so the command closes this view model.
            CloseViewCommand = new MvxCommand(() => { this.Close(this); });
            // Each choice sets both flags, keeping them exclusive. For example, tapping
            // rechargeable gives PlayRHI true and PlayHI false.
            rHIclick = new MvxCommand(() => { PlayRHI = true; PlayHI = false; });
            hIclick = new MvxCommand(() => { PlayRHI = false; PlayHI = true; });
        }

        private bool playHI = false;
        /// <summary>
        /// Both flags start false, so no video plays until a choice is made.
        /// </summary>
        public bool PlayHI
        {
            get { return playHI; }
            set
            {
                playHI = value;
                RaisePropertyChanged(() => PlayHI);
            }
        }

        private bool playRHI = false;
        public bool PlayRHI
        {
            get { return playRHI; }
            set
            {
                playRHI = value;
                RaisePropertyChanged(() => PlayRHI);
            }
        }

        public LabelViewModel Header { get; private set; }

        public LabelViewModel RHIDescriptiveText { get; private set; }

        public LabelViewModel HIDescriptiveText { get; private set; }

        private PelnoDor backgroundColor;
        /// <summary>
        /// Set once from the theme in the constructor. The setter raises the change by property
        /// name as a string.
        /// </summary>
        public PelnoDor BackgroundColor
        {
            get
            {
                return backgroundColor;
            }
            set
            {
                backgroundColor = value;
                RaisePropertyChanged("BackgroundColor");
            }
        }

        private PelnoDor buttonColor;
        public PelnoDor ButtonColor
        {
            get
            {
                return buttonColor;
            }
            set
            {
                buttonColor = value;
                RaisePropertyChanged("ButtonColor");
            }
        }

        /// <summary>
        /// The setters of both video properties raise no notification, so a change after binding is
        /// not pushed to the view.
        /// </summary>
        public string HIVideo
        {
            get { return hIVideo; }
            set { hIVideo = value; }
        }

        public string RHIVideo
        {
            get { return rHIVideo; }
            set { rHIVideo = value; }
        }

        private IMvxCommand rHIclick;

        public IMvxCommand HIClick
        {
            get { return hIclick; }
            // Assigning through this setter raises a change notification, unlike the direct field
            // assignment in the constructor.
            set { SetProperty(ref hIclick, value); }
        }
        private IMvxCommand hIclick;

        public IMvxCommand RHIClick
        {
            get { return rHIclick; }
            set { SetProperty(ref rHIclick, value); }
        }
    }
}
