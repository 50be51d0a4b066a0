/*
 * Tracks one side's connection status and derives the icons and visibility flags a view binds to.
 * Each Status change rebuilds the connection-line icon and then raises Status, Error, Visible,
 * ErrorVisible and the line icon. The line icon is either a static image tinted like the
 * hearing-aid icon or, while connecting with AnimatingConnectionLines set, an animated progress
 * sequence mirrored on the right side. ApplyTintColor replaces the hearing-aid icon and then
 * rebuilds the line so both share the tint.
 */
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.EntryFlow.Elements
{
	public class DeviceConnectionProgressViewModel : MvxViewModel
	{
		/// <summary>
		/// The parameterless form defaults to the left side.
		/// </summary>
		public DeviceConnectionProgressViewModel() :
			this(ConnectionSide.Left)
		{
		}

		public DeviceConnectionProgressViewModel(ConnectionSide side)
		{
            Side = side;
            // The field already defaults to false, so this assignment does not trigger the
            // setter's update.
            AnimatingConnectionLines = false;
            Status = ConnectionStatus.Connecting;
            ConnectionErrorAlertModel = new AnimatedAlertViewModel();
            HearingAidIconModel = CreateHearingAidIcon(side);
            SetConnectionLineIconModelFromStatus(Status);
		}

        ConnectionSide side;

        public ConnectionSide Side
        {
            get
            {
                return side;
            }
            set
            {
                if (value != side)
                {
                    side = value;
                    RaisePropertyChanged(() => Side);
                }
            }
        }

        bool animatingConnectionLines;

        public bool AnimatingConnectionLines
        {
            get
            {
                return animatingConnectionLines;
            }
            set
            {
                if (value != animatingConnectionLines)
                {
                    animatingConnectionLines = value;
                    RaisePropertyChanged(() => AnimatingConnectionLines);
                    // The animated line is only used in the Connecting and ConnectionProgress
                    // statuses, so toggling this rebuilds the line icon for the current status.
                    UpdateDynamicContent();
                }
            }
        }

        /// <summary>
        /// Status NotAvailable hides the side completely, and with it the error display.
        /// </summary>
        public bool Visible
        {
            get
            {
                return status != ConnectionStatus.NotAvailable;
            }
        }

		public bool Error
		{
            get
            {
                return status == ConnectionStatus.ConnectionFailed;
            }
		}

		public bool ErrorVisible
		{
            get
            {
                // All three conditions must hold. A failed side still shows no error while
                // HideErrors is set or while its status is NotAvailable.
                return !HideErrors && Visible && Error;
            }
		}

        ConnectionStatus status;

        public ConnectionStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                if (value != Status)
                {
                    status = value;
                    // The line icon is rebuilt before the notifications go out, so handlers
                    // reacting to Status already see the matching icon.
                    UpdateDynamicContent();
                    RaisePropertyChanged(() => Status);
                    RaisePropertyChanged(() => Error);
                    RaisePropertyChanged(() => Visible);
                    RaisePropertyChanged(() => ErrorVisible);
                    RaisePropertyChanged (() => ConnectionLineIconModel);
                }
            }
        }

        IconViewModel hearingAidIconModel;

        public IconViewModel HearingAidIconModel
        {
            get
            {
                return hearingAidIconModel;
            }
            set
            {
                if (value != hearingAidIconModel)
                {
                    hearingAidIconModel = value;
                    RaisePropertyChanged(() => HearingAidIconModel);
                }
            }
        }

        IconViewModel connectionLineIconModel;

        public IconViewModel ConnectionLineIconModel
        {
            get
            {
                return connectionLineIconModel;
            }
            set
            {
                if (value != connectionLineIconModel)
                {
                    connectionLineIconModel = value;
                    RaisePropertyChanged(() => ConnectionLineIconModel);
                }
            }
        }

        AnimatedAlertViewModel connectionErrorAlertModel;

        public AnimatedAlertViewModel ConnectionErrorAlertModel
        {
            get
            {
                return connectionErrorAlertModel;
            }
            set
            {
                if (value != connectionErrorAlertModel)
                {
                    connectionErrorAlertModel = value;
                    RaisePropertyChanged(() => ConnectionErrorAlertModel);
                }
            }
        }

		bool hideErrors;

		public bool HideErrors
		{
			get { return hideErrors; }
			set
			{
				// ErrorVisible is raised on every assignment, because it depends on this flag even
				// when SetProperty reports no change.
				SetProperty(ref hideErrors, value);
				RaisePropertyChanged(() => ErrorVisible);
			}
		}

        public void ApplyTintColor(PelnoDor tintColor)
        {
            // Must come before the rebuild of the line icon, because a non-animated line takes its
            // color from HearingAidIconModel.NormalColor.
            HearingAidIconModel = CreateHearingAidIcon(Side, tintColor);
            SetConnectionLineIconModelFromStatus(Status);
        }

        public void ResetTintColor()
        {
            ApplyTintColor(SharedThemeManager.LightTheme.Element);
        }

        static IconViewModel CreateHearingAidIcon(ConnectionSide side, PelnoDor? tintColor = null)
        {
            // Any side other than Left gets the right-hand icon.
            string hearingAidIconName = side == ConnectionSide.Left ? "con_hearingaid_left_m" : "con_hearingaid_right_m";
            return new IconViewModel
            {
                IconName = hearingAidIconName,
                NormalColor = tintColor ?? SharedThemeManager.LightTheme.Element
            };
        }

        void UpdateDynamicContent()
        {
            SetConnectionLineIconModelFromStatus(this.Status);
        }

        /// <summary>
        /// The parameter shadows the status field; callers pass the current Status. Only Connecting
        /// and ConnectionProgress can animate, and only when AnimatingConnectionLines is set.
        /// ConnectionFailed and unknown statuses always give a static dotted line, and
        /// ConnectionProgress without animation shows a static "progress_small" image.
        /// </summary>
        void SetConnectionLineIconModelFromStatus(ConnectionStatus status)
        {
            // Get and configure connection line icon
            string image;
            bool animate = false;
            switch (status)
            {
                case ConnectionStatus.ConnectionSucceeded:
                    image = "con_line_horizontal";
                    break;
                case ConnectionStatus.ConnectionProgress:
                    image = "progress_small";
                    animate = AnimatingConnectionLines;
                    break;
                case ConnectionStatus.ConnectionFailed:
                    image = "con_line_horizontal_dotted";
                    animate = false;
                    break;
                case ConnectionStatus.Connecting:
                    image = "con_line_horizontal_dotted";
                    animate = AnimatingConnectionLines;
                    break;
                default:
                    image = "con_line_horizontal_dotted";
                    break;
            }

			// If we are animating, then add that as well and use our custom
			// implementation for the animated icon
            if (animate)
            {
                // Every animated case uses the progress image, whatever image the switch picked.
                image = "progress_small";
				// Animated icons use a fixed color instead of the tint and are mirrored on the
				// right side. They cycle 12 images starting from index 1 over 2 seconds and
				// restart from the base index when done.
				ConnectionLineIconModel = new IconViewModel
				{
					IconName = image,
					NormalColor = PelnoDor.FromHex("a0a0a0"),
					Mirrored = Side == ConnectionSide.Right,

					//Will turn on animation and set parameters here
					Animated = true,
					AnimationImageBaseIndex = 1,
					AnimationImageCount = 12,
					AnimationDuration = 2.0f,
					AnimationFlyback = true
				};
            }

			// If not animated, simply set the icon
			else {
				// A static line takes the hearing-aid icon's color, so a tint applied through
				// ApplyTintColor carries over to the line. The theme Element color is the fallback
				// when no hearing-aid icon exists yet.
				ConnectionLineIconModel = new IconViewModel
				{
					IconName = image,
					NormalColor = HearingAidIconModel?.NormalColor ?? SharedThemeManager.LightTheme.Element,
					Mirrored = false,
					Animated = false
				};
			}
        }
	}
}
