using System;
using Common;
using Gandalf.Classes;
using MvvmCross.Core.ViewModels;
using Newtonsoft.Json;

namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Abstract base class for a view model that can be used to track 
    /// the navigation state traversed when presenting a flow of navigable 
    /// view models to a client.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class PageViewModelNavigationStateBase : INavigationStateManagerItem<Guid>, IDisposable
    {
        #region - Events -

        /// <summary>
        /// Occurs when the navigation flow has been completed
        /// and the flow is exited.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Raises the <see cref="Closed"/> Event.
        /// </summary>
        void OnClosed()
        {
            this.Closed.Raise(this);
        }
        #endregion

        #region - Properties -

        /// <summary>
        /// Gets or sets the view model that triggered the flow to navigate.
        /// </summary>
        /// <value>The launcher.</value>
        public IMvxViewModel Launcher { get; set; }

        /// <summary>
        /// Gets or sets the parent of the view model that triggered the flow to navigate.
        /// </summary>
        /// <value>The launcher's parent.</value>
        public IMvxViewModel LauncherParent { get; set; }
        #endregion

        #region - INavigationStateManagerItem implementation -

        /// <summary>
        /// Not marked with JsonProperty, and under OptIn serialization only Id is written, so the
        /// step counts are not persisted.
        /// </summary>
        public int NumberOfSteps { get; set; }
        public int CurrentStep { get; set; }

        /// <summary>
        /// Gets or sets the identifier identifying the navigation state.
        /// </summary>
        [JsonProperty]
        public Guid Id { get; set; }

        /// <summary>
        /// Handles the flow closed.
        /// </summary>
        public void HandleFlowClosed()
        {
            // Raises Closed for subscribers; disposal clears them later.
            this.OnClosed();
        }

        #endregion

        #region - IDisposable -

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clears every subscriber, so Closed raised after disposal reaches nobody.
                this.Closed = null;
                // LauncherParent is not cleared here.
                this.Launcher = null;
            }
        }

        ~PageViewModelNavigationStateBase()
        {
            this.Dispose(false);
        }

        #endregion
    }
}
