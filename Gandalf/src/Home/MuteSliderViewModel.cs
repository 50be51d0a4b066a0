/*
 * Holds bindable state for a slider paired with a mute control: icons and tints for the muted and
 * unmuted looks, the muted flag, a mute/unmute command, left and right labels, and visibility
 * flags. Most setters store the value and raise a property change only when it differs. Enabled
 * and Adjustable are the exceptions: on every set they first copy the value into the nested
 * SliderViewModel, then raise their own change only on a difference.
 */
using MvvmCross.Core.ViewModels;
using System.Windows.Input;

namespace Gandalf.Home
{
    public class MuteSliderViewModel : MvxViewModel
    {
        private bool mutedIconHidden;
        private string unmutedIcon;
        private PelnoDor unmuteTint;
        private string mutedIcon;
        private PelnoDor mutedTint;
        private bool muted;
        private bool enabled;
        private bool adjustable;
        /// <summary>
        /// A nested slider is created with the object, so Slider is never null unless a caller
        /// assigns null.
        /// </summary>
        private SliderViewModel slider = new SliderViewModel();
        private ICommand muteUnmuteCommand;
        /// <summary>
        /// Both labels start as a single space instead of empty. Only the left label starts
        /// visible.
        /// </summary>
        private string labelLeft = " ";
        private string labelRight = " ";
        private bool visibleRightLabel;
        private bool labelsVisible = true;
        private bool visibleLeftLabel = true;
        /// <summary>
        /// The control as a whole starts visible; only code in the same assembly can change that.
        /// </summary>
        private bool visible = true;
        public MuteSliderViewModel()
        {

        }

        public bool LabelsVisible
        {
            get { return labelsVisible; }
            set
            {
                if (labelsVisible != value)
                {
                    labelsVisible = value;
                    RaisePropertyChanged("LabelsVisible");
                }
            }
        }

        /// <summary>
        /// The value is copied into Slider before the equality check, so the nested slider gets it
        /// even when this flag is unchanged. Adjustable behaves the same way.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return enabled;
            }

            set
            {
                Slider.Enabled = value;

                if (enabled != value)
                {
                    enabled = value;
                    RaisePropertyChanged("Enabled");
                }
            }
        }

        public bool Adjustable
        {
            get
            {
                return adjustable;
            }

            set
            {
                Slider.Adjustable = value;

                if (adjustable != value)
                {
                    adjustable = value;
                    RaisePropertyChanged("Adjustable");
                }
            }
        }

        /// <summary>
        /// Assigning a new slider does not copy the current Enabled or Adjustable values into it;
        /// they reach it only on the next set of those properties.
        /// </summary>
        public SliderViewModel Slider
        {
            get
            {
                return slider;
            }

            set
            {
                if (slider != value)
                {
                    slider = value;
                    RaisePropertyChanged("Slider");
                }
            }
        }

        public bool MutedIconHidden
        {
            get { return mutedIconHidden; }
            set
            {
                if (mutedIconHidden != value)
                {
                    mutedIconHidden = value;
                    RaisePropertyChanged("MutedIconHidden");
                }
            }
        }

        public string UnmutedIcon
        {
            get { return unmutedIcon; }
            set
            {
                if (unmutedIcon != value)
                {
                    unmutedIcon = value;
                    RaisePropertyChanged("UnmutedIcon");
                }
            }
        }

        public PelnoDor UnmuteTint
        {
            get { return unmuteTint; }
            set
            {
                if (unmuteTint != value)
                {
                    unmuteTint = value;
                    RaisePropertyChanged("UnmuteTint");
                }
            }
        }

        public string MutedIcon
        {
            get { return mutedIcon; }
            set
            {
                if (mutedIcon != value)
                {
                    mutedIcon = value;
                    RaisePropertyChanged("MutedIcon");
                }
            }
        }

        public PelnoDor MutedTint
        {
            get { return mutedTint; }
            set
            {
                if (mutedTint != value)
                {
                    mutedTint = value;
                    RaisePropertyChanged("MutedTint");
                }
            }
        }

        /// <summary>
        /// Only stores the flag and notifies bindings; it does not run MuteUnmuteCommand.
        /// </summary>
        public bool Muted
        {
            get
            {
                return muted;
            }

            set
            {
                if (muted != value)
                {
                    muted = value;
                    RaisePropertyChanged("Muted");
                }
            }
        }

        /// <summary>
        /// Any ICommand can be assigned; changes are reported so bound controls rebind.
        /// </summary>
        public ICommand MuteUnmuteCommand
        {
            get
            {
                return muteUnmuteCommand;
            }

            set
            {
                if (muteUnmuteCommand != value)
                {
                    muteUnmuteCommand = value;
                    RaisePropertyChanged("MuteUnmuteCommand");
                }
            }
        }

        public string LabelLeft
        {
            get
            {
                return labelLeft;
            }

            set
            {
                if (labelLeft != value)
                {
                    labelLeft = value;
                    RaisePropertyChanged("LabelLeft");

                }
            }
        }

        public string LabelRight
        {
            get
            {
                return labelRight;
            }

            set
            {
                if (labelRight != value)
                {
                    labelRight = value;
                    RaisePropertyChanged("LabelRight");

                }
            }
        }

        /// <summary>
        /// VisibleLeftLabel and VisibleRightLabel are separate from LabelsVisible; this class does
        /// not tie them together.
        /// </summary>
        public bool VisibleLeftLabel
        {
            get
            {
                return visibleLeftLabel;
            }

            set
            {
                if (visibleLeftLabel != value)
                {
                    visibleLeftLabel = value;
                    RaisePropertyChanged("VisibleLeftLabel");
                }
            }
        }

        public bool VisibleRightLabel
        {
            get
            {
                return visibleRightLabel;
            }

            set
            {
                if (visibleRightLabel != value)
                {
                    visibleRightLabel = value;
                    RaisePropertyChanged("VisibleRightLabel");
                }
            }
        }

        public bool Visible
        {
            get
            {
                return visible;
            }

            // Uses SetProperty, which also raises the change only when the value differs.
            internal set
            {
                SetProperty(ref visible, value, "Visible");
            }
        }
    }
}
