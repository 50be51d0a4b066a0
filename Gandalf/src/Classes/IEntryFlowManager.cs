using System;
using System.Linq;
using MvvmCross.Platform;
using MvvmCross.Core.ViewModels;
using Common;
using Model;
using Gandalf.ViewModels;
using Gandalf.Classes;
using Gandalf.ViewModels.EntryFlow;
using Gandalf.Migration;

namespace Gandalf.Classes
{
    /// <summary>
    /// Simple and small class that handles EntryFlow logic
    /// </summary>
    public interface IEntryFlowManager : IManager
    {
        /// <summary>
        /// Event that is emitted once all the entryflow ViewModels have been 
        /// shown, or confirmed (if the view models do not have a presentable model)
        /// </summary>
        event EventHandler EntryFlowCompleted;

        /// <summary>
        /// Command for showing the EntryFlow outside the normal automatic way
        /// </summary>
        MvxCommand<bool> LaunchEntryflowCommand { get; }

        /// <summary>
        /// Run this when the startup manager has decided that we wish to show EntryFlow.
        /// Invoked after central managers have been started and activated.
        /// </summary>
        void OnStart();

        /// <summary>
        /// Run this when the app has been put to sleep. Invoke in OnSleep
        /// </summary>
        void OnSleep();

        /// <summary>
        /// Run this when the app has been resumed. Invoke in OnResume and similar method
        /// </summary>
        void OnResume();

        /// <summary>
        /// Presents the first entry flow if required.
        /// </summary>
        /// <param name="currentViewModel">VM that is the trigger. Null if triggered by launch from menu</param>
        void PresentEntryFlowIfRequired(StateMachineViewModel currentViewModel);
    }
}
