using Gandalf.ROS.Common;
using Model;
using MvvmCross.Platform;
using System;
using System.ComponentModel;
using System.Linq;
using Common;

namespace Gandalf.ROS.Common
{
    /// <summary>
    /// Base class that deal with global functionality, available from all other RosViewModels.
    /// For example: Resends, deleting items, etc.
    /// </summary>
    public abstract class RosViewModelBase : RfxPageViewModel
    {
        private IHearingModel hearingModel;

        public event EventHandler IsInDemoModeChanged;

        private void OnIsInDemoModeChanged()
        {
            EventExtensions.Raise(IsInDemoModeChanged, this, EventArgs.Empty);
        }

        protected RosViewModelBase()
        {
            // Subscribes to the shared hearing model; Dispose(true) unsubscribes so this view
            // model can be collected.
            hearingModel = Mvx.GetSingleton<IHearingModel>();

            hearingModel.PropertyChanged += HearingModel_PropertyChanged;
        }

        public void Init(string rftId)
        {
            RftId = rftId;
        }
        /// <summary>
        /// Id of the RFT this viewmodel is currently displaying.
        /// </summary>
        protected string RftId { get; set; }

        /// <summary>
        /// True if the app is in demo mode
        /// </summary>
        protected bool IsInDemoMode { get { return hearingModel.DemoMode; } }

        private void HearingModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only DemoMode changes are passed on as IsInDemoModeChanged.
            if (e.PropertyName == nameof(hearingModel.DemoMode))
                OnIsInDemoModeChanged();
        }

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (hearingModel != null)
                {
                    hearingModel.PropertyChanged -= HearingModel_PropertyChanged;
                    hearingModel = null;
                }
            }
        }

        ~RosViewModelBase()
        {
            // The finalizer passes false, so the handler is not touched from the finalizer thread.
            Dispose(false);
        }
        #endregion
    }
}
