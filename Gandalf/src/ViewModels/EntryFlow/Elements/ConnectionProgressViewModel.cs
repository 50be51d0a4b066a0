/*
 * Combines the connection progress of a left-side and a right-side device view model for one
 * screen. With autoUpdate on, it listens to both children's PropertyChanged and sets Success only
 * when both report ConnectionSucceeded. ShowCheckMark additionally requires EnableCheckMark.
 * HideErrors is pushed to both sides, and status text is shown by swapping in a new label. Only an
 * explicit Dispose detaches the child listeners; the finalizer path leaves them alone.
 */
using System;
using System.ComponentModel;

using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.EntryFlow.Elements
{
    public class ConnectionProgressViewModel :
        MvxViewModel,IDisposable
    {
        /// <summary>
        /// With autoUpdate false, Success is never derived from the children and stays whatever a
        /// caller sets.
        /// </summary>
        public ConnectionProgressViewModel(bool autoUpdate = true)
        {
            LeftDeviceProgressViewModel = new DeviceConnectionProgressViewModel(ConnectionSide.Left);
            RightDeviceProgressViewModel = new DeviceConnectionProgressViewModel(ConnectionSide.Right);
            // Assigned to the field directly, so no change notification is raised during
            // construction.
            progressColor = SharedThemeManager.LightTheme.BackgroundDialog3;
            ProgressStatusLabel = CreateDefaultProgressStatusLabel();
            if(autoUpdate)
                AttachEventHandlers();
        }

		LabelViewModel CreateDefaultProgressStatusLabel(string text = null)
		{
			return new LabelViewModel
			{
				FontStyle = SharedThemeManager.LightTheme.FontStyles.ProgressSmall,
				Text = text
			};
		}

        public DeviceConnectionProgressViewModel LeftDeviceProgressViewModel { get; }

        public DeviceConnectionProgressViewModel RightDeviceProgressViewModel { get; }

        bool enableCheckMark = false;

        /// <summary>
        /// ShowCheckMark depends on this value, so both properties are raised on a change.
        /// </summary>
        public bool EnableCheckMark
        {
            get
            {
                return enableCheckMark;
            }
            set
            {
                if (value != enableCheckMark)
                {
                    enableCheckMark = value;
                    RaisePropertyChanged(() => EnableCheckMark);
                    RaisePropertyChanged(() => ShowCheckMark);
                }
            }
        }

        IconViewModel checkMark = new IconViewModel {
                IconName = "con_middle_person_check",
                NormalColor = SharedThemeManager.LightTheme.Success
        };

        public IconViewModel CheckMark {
            get
            {
                return checkMark;
            }
            set {
                SetProperty(ref checkMark, value);
            }
        }

        /// <summary>
        /// Both inputs must be true. For example, Success true with EnableCheckMark false keeps the
        /// check mark hidden.
        /// </summary>
        public bool ShowCheckMark
        {
            get
            {
                return EnableCheckMark && Success;
            }
        }

        bool success = false;

        public bool Success
        {
            get
            {
                return success;
            }
            set
            {
                if (value != success)
                {
                    success = value;
                    RaisePropertyChanged(() => Success);
                    RaisePropertyChanged(() => ShowCheckMark);
                }
            }
        }

        bool displayProgress = false;

        public bool DisplayProgress
        {
            get
            {
                return displayProgress;
            }
            set
            {
                if (value != displayProgress)
                {
                    displayProgress = value;
                    RaisePropertyChanged(() => DisplayProgress);
                }
            }
        }


        int progress;

        /// <summary>
        /// Raises a notification on every assignment, even when the value is unchanged;
        /// ProgressColor below does the same.
        /// </summary>
        public int Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
                RaisePropertyChanged ("Progress");
            }
        }

        PelnoDor progressColor;

        public PelnoDor ProgressColor
        {
            get
            {
                return progressColor;
            }
            set
            {
                progressColor = value;
                RaisePropertyChanged ("ProgressColor");
            }
        }

        LabelViewModel progressStatusLabel;

		public LabelViewModel ProgressStatusLabel
		{
			get
			{
				return progressStatusLabel;
			}
            private set
            {
				progressStatusLabel = value;
                RaisePropertyChanged("ProgressStatusLabel");
            }
		}

		/// <summary>
		/// In cases where we want to forego errors, force it here
		/// </summary>
		public bool HideErrors
		{
			get
			{
				// Reads true if either side hides errors, even if only one side was set directly
				// on its child.
				return LeftDeviceProgressViewModel.HideErrors ||
					RightDeviceProgressViewModel.HideErrors;
			}
			set
			{
				LeftDeviceProgressViewModel.HideErrors = value;
				RightDeviceProgressViewModel.HideErrors = value;
			}
		}

		public void SetStatusText(string text)
		{
			// Builds a new label with the default progress style instead of changing Text on the
			// existing one, so views bound to ProgressStatusLabel receive a new object.
			ProgressStatusLabel = CreateDefaultProgressStatusLabel(text);
		}

        /// <summary>
        /// Each child's Status setter raises Status. With the listeners attached, that recomputes
        /// Success to false because neither side is ConnectionSucceeded any more.
        /// </summary>
        public void ResetState()
        {
            LeftDeviceProgressViewModel.Status = ConnectionStatus.Connecting;
            RightDeviceProgressViewModel.Status = ConnectionStatus.Connecting;
        }

        void AttachEventHandlers()
        {
            LeftDeviceProgressViewModel.PropertyChanged += OnDeviceConnectionProgressViewModelPropertyChanged;
            RightDeviceProgressViewModel.PropertyChanged += OnDeviceConnectionProgressViewModelPropertyChanged;
        }

        void DetachEventHandlers()
        {
            LeftDeviceProgressViewModel.PropertyChanged -= OnDeviceConnectionProgressViewModelPropertyChanged;
            RightDeviceProgressViewModel.PropertyChanged -= OnDeviceConnectionProgressViewModelPropertyChanged;
        }

        void OnDeviceConnectionProgressViewModelPropertyChanged (object sender, PropertyChangedEventArgs e)
        {
            // Only Status changes matter here; all other child notifications are ignored.
            if (e.PropertyName.Equals ("Status")) {
                Success = LeftDeviceProgressViewModel.Status == ConnectionStatus.ConnectionSucceeded && RightDeviceProgressViewModel.Status == ConnectionStatus.ConnectionSucceeded;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false, as when called from the finalizer, nothing is done, so the child
        /// event handlers stay attached.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DetachEventHandlers();
            }
        }

        ~ConnectionProgressViewModel()
        {
            Dispose(false);
        }
    }
}
