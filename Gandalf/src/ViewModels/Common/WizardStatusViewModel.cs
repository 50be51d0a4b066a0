/*
 * Header that carries the steps of a configuration flow and the number of the current one, updated
 * from navigation flow events.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MvvmCross.Core.ViewModels;
using Gandalf.ROS.Common;

namespace Gandalf.ViewModels.Common
{
    /// <summary>
    /// In charge of showing the user the current progress within a given configuration flow
    /// </summary>
    public class WizardStatusViewModel : HeaderViewModel
    {
        int? _currentStep;
		bool _showProgressBar;
        readonly PelnoDor _progressBarColor = SharedThemeManager.LightTheme.Brand;

        public ObservableCollection<WizardStepViewModel> Steps { get; set; } = new ObservableCollection<WizardStepViewModel>();

        /// <summary>
        /// WizardStatusViewModelFactory calls this by reflection with exactly a list and a bool, so
        /// the signature must stay compatible. A null list keeps the empty collection; otherwise
        /// the list is copied into a new one.
        /// </summary>
        public WizardStatusViewModel(List<WizardStepViewModel> steps, bool showProgressBar = true)
        {
	        ShowProgressBar = showProgressBar;
            if (steps != null)
                Steps = new ObservableCollection<WizardStepViewModel>(steps);

            _currentStep = null;		
            ColorStyle = ColorStyles.Light;
            ShowView = true;
        }

        /// <summary>
        /// Null event arguments are ignored; otherwise the event's step replaces CurrentStep, which
        /// starts as null.
        /// </summary>
        public void OnCurrentStepChanged(object sender, NavigationFlow.CurrentStepEventArgs e)
        {
            if (e == null)
                return;

	       
            CurrentStep = e.CurrentStep;
        }

        /// <summary>
        /// Always the light theme brand color, whatever ColorStyle is.
        /// </summary>
        public PelnoDor ProgressBarColor
        {
            get
            {
                return _progressBarColor;
            }
        }

        public int? CurrentStep
        {
            get { return _currentStep; }
            set { SetProperty(ref _currentStep, value); }
        }

	    public bool ShowProgressBar
	    {
		    get { return _showProgressBar; }
		    set { SetProperty(ref _showProgressBar, value); }
	    }
    }
}
