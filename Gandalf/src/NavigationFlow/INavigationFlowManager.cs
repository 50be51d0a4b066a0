using System;
using Common;
using Gandalf.ViewModels;
using Gandalf.Classes;
using MvvmCross.Platform;
using MvvmCross.Platform.Platform;

namespace Gandalf.NavigationFlow
{
    /// <summary>
    /// CurrentStep is nullable, so a flow can have no current step while NumberOfSteps is still
    /// set.
    /// </summary>
    public interface INavigationFlowManager
    {
        /// <summary>
        /// Gets or sets the number of steps.
        /// </summary>
        /// <value>The number of steps.</value>
        int NumberOfSteps
        { get; set; }

        /// <summary>
        /// Gets or sets the current step.
        /// </summary>
        /// <value>The current step.</value>
        int? CurrentStep
        {get; set;
        }

        /// <summary>
        /// Occurs when current step changed.
        /// </summary>
        event EventHandler<CurrentStepEventArgs> CurrentStepChanged;
    }
}
