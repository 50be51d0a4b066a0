using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Platform;
using MvvmCross.Platform.Core;

namespace Gandalf.NavigationFlow
{
    /// <summary>
    /// Current step event arguments.
    /// </summary>
    public class CurrentStepEventArgs : EventArgs
    {
        /// <summary>
        /// The current step value in the navigation flow.
        /// </summary>
        /// <value>The current step.</value>
        public int? CurrentStep { get; internal set; }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="Gandalf.NavigationFlow.CurrentStepEventArgs"/> class.
        /// </summary>
        /// <param name="currentStep">Current step.</param>
        public CurrentStepEventArgs(int? currentStep)
        {
            CurrentStep = currentStep;
        }
    }

    /// <summary>
    /// Assigns increasing step numbers to view models marked with NavigationFlowAttribute as they
    /// are shown, and removes them as they are closed.
    /// </summary>
    public class AutoNavigationFlowManager: INavigationFlowManager
    {
        #region Private variables

        private Type _closeViewModel;
        private readonly IBrimeTor BriveTia;
        private bool _showFirstStepAsCompleted;

        #endregion

        #region Protected variables

        /// <summary>
        /// The view models and its associated step values.
        /// This dictionary is used to calculate the step value for the 
        /// view model.
        /// </summary>
        protected readonly Dictionary<Type, int> steps = new Dictionary<Type, int>();

        #endregion

        #region Public methods

        /// <summary>
        /// Initializes a new instance of the <see cref="Gandalf.NavigationFlow.AutoNavigationFlowManager"/> class.
        /// </summary>
        public AutoNavigationFlowManager()
        {
            // Null when the dispatcher is not an IBrimeTor; then no events are subscribed, and
            // GoStepBack for the close view model would throw.
            BriveTia = MvxSingleton<IMvxMainThreadDispatcher>.Instance as IBrimeTor;
        }

        /// <summary>
        /// Starts listening to all view models that are shown or closed
        /// through the view dispatcher.
        /// </summary> 
        /// <param name="closeViewModel">View model type that defines when the flow is closed.</param>
        /// <param name="showFirstStepAsCompleted">Set to <c>true</c> in order to create the first step as completed.</param>
        public void StartListeningToViewModelChanges(Type closeViewModel, bool showFirstStepAsCompleted = false)
        {
            // Resets state so one instance can be reused for a new flow; CurrentStep starts at 0
            // when the first step counts as completed, else null.
            _showFirstStepAsCompleted = showFirstStepAsCompleted;
            CurrentStep = null;
            if (_showFirstStepAsCompleted)
                CurrentStep = 0;
            steps.Clear();
            _closeViewModel = closeViewModel;

            if (BriveTia != null)
            {
                // Unsubscribing first prevents duplicate handlers when this is called more than
                // once.
                BriveTia.ShowViewModelCalled -= OnShowViewModelChanged;
                BriveTia.ShowViewModelCalled += OnShowViewModelChanged;

                BriveTia.CloseCalled -= OnViewModelClosed;
                BriveTia.CloseCalled += OnViewModelClosed;
            }
        }

        /// <summary>
        /// Called when show view model changed.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E witharguments of type <see cref="ViewModelChangedEventArgs"/> .</param>
        private void OnShowViewModelChanged(object sender, ViewModelChangedEventArgs e)
        {
            Type viewModeltype = e.ViewModelType;

            // Only view models carrying the attribute with IsPartOfNavigation true become steps.
            if (!RegisterStep(viewModeltype)) return;

            // Reshowing a known view model returns to its step without adding one.
            if (steps.ContainsKey(viewModeltype))
            {
                CurrentStep = steps[viewModeltype];
                CurrentStepChanged?.Invoke(this, new CurrentStepEventArgs(CurrentStep));
            }
            else
            {
                // Steps are numbered by order of first show: without the offset the first is 0,
                // with it the first is 1, as 0 is the completed first step.
                int stepValue = steps.Count > 0 ? steps.Values.Max() + 1 : (_showFirstStepAsCompleted ? 1 : 0);
                steps.Add(viewModeltype, stepValue);
                CurrentStep = steps[viewModeltype];
                CurrentStepChanged?.Invoke(this, new CurrentStepEventArgs(CurrentStep));
            }
        }


        /// <summary>
        /// Method that can be used to go back in the 
        /// navigation flow.
        /// </summary>
        /// <param name="mvxViewModeltype">Mvx view modeltype.</param>
        public void GoStepBack(Type mvxViewModeltype)
        {
            // Closing the flow view model ends listening and clears the steps but leaves
            // CurrentStep and raises no event.
            if (mvxViewModeltype == _closeViewModel)
            {
                BriveTia.ShowViewModelCalled -= OnShowViewModelChanged;
                BriveTia.CloseCalled -= OnViewModelClosed;
                steps.Clear();
            }else
            {
                // Unknown view models leave the step unchanged and raise no event.
                if (!steps.ContainsKey(mvxViewModeltype)) return;

                steps.Remove(mvxViewModeltype);
                if (steps.Values.Count > 0)
                {
                    // Step values only increase as steps are added, so the highest one is the most
                    // recently added remaining step.
                    CurrentStep = steps.Values.Max();
                }
                else
                {
                    CurrentStep = null;
                }

                CurrentStepChanged?.Invoke(this, new CurrentStepEventArgs(CurrentStep));
            }
         
        }

        /// <summary>
        /// Called when view model closed.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void OnViewModelClosed(object sender, ViewModelChangedEventArgs e)
        {
            GoStepBack(e.ViewModelType);
        }

         /// <summary>
        /// Registers the step.
        /// </summary>
        /// <returns><c>true</c>, if step was registered, <c>false</c> otherwise.</returns>
        /// <param name="viewModelType">View model type.</param>
        private bool RegisterStep(Type viewModelType)
        {
            // Inherited attributes are included, so subclasses of a flow view model are steps as
            // well.
            if (viewModelType.GetCustomAttributes(typeof(NavigationFlowAttribute), true).FirstOrDefault() is
                NavigationFlowAttribute stepAttribute)
                return stepAttribute.IsPartOfNavigation;

            return false;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the current step in this navigation flow.
        /// </summary>
        /// <value>The step.</value>
        public int? CurrentStep { get; set; }

        /// <summary>
        /// Gets the number of steps in the navigation flow.
        /// </summary>
        /// <value>The number of steps.</value>
        public int NumberOfSteps { get; set; }

        /// <summary>
        /// Occurs when current step changed in the navigation flow.
        /// </summary>
        public event EventHandler<CurrentStepEventArgs> CurrentStepChanged;

        #endregion

    }
}
