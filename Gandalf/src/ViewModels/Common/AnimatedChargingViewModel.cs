using System.ComponentModel;
using System.Runtime.CompilerServices;
using MvvmCross.Core.ViewModels;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using Common;

namespace Gandalf.ViewModels.Common
{
    /// <summary>
    /// Drives the five dots around a battery; animation runs only while charging and below the Full
    /// level.
    /// </summary>
    public class AnimatedChargingViewModel : MvxViewModel
    {
        public bool Animate
        {
            get
            {
                // Relies on BatteryLevel enum ordering: levels declared before Full count as low.
                return IsCharging && BatteryLevel < BatteryLevel.Full;
            }
        }

        /// <summary>
        /// One dot view model is created per count, in the constructor.
        /// </summary>
        private static readonly int NumberofChargingDots = 5;

        public enum ChargingDots
        {
            /// <summary>
            /// Dot1 to Dot5 number 1 to 5, so a value doubles as a count of revealed dots.
            /// </summary>
            NoDots = 0,
            Dot1 = 1,
            Dot2,
            Dot3,
            Dot4,
            Dot5
        }

        private const float DefaultRadius = 3.5f;
        public readonly PelnoDor DefaultColor = SharedThemeManager.DarkTheme.Background3;
        public readonly PelnoDor ChargingColor = SharedThemeManager.DarkTheme.Success;
        public readonly PelnoDor LowbatteryColor = SharedThemeManager.DarkTheme.Alert;

        public ObservableCollection<AnimatedChargingDotViewModel> Dots { get; private set; } = new ObservableCollection<AnimatedChargingDotViewModel>();
        private float animationDuration;
        private bool isCharging;
        private bool isConnected;
        private BatteryLevel batteryLevel;
        private bool isAnimating;
        
        public AnimatedChargingViewModel(BatteryLevel batteryLevel)
        {
            for (var i = 0; i < NumberofChargingDots; i++)
            {
				Dots.Add(new AnimatedChargingDotViewModel
				{
					StrokeColor = DefaultColor,
					ChargingColor = ChargingColor,
					BatteryLowColor = LowbatteryColor,
					StrokeWidth = 1.5f,
					Radius = DefaultRadius,
                    MaxScale = 2.0f
				});
            }

            // The backing field is set directly so no notification fires before BatteryLevel is
            // assigned below, which then computes ShouldAnimate once.
            isCharging = false;
            AnimationDuration = 3.0f;
            this.BatteryLevel = batteryLevel;
        }

        public bool IsCharging
        {
            get { return isCharging; }
            set
            {
                {
                    isCharging = value;
					// Recomputed on each assignment so the dots stop when charging ends and change
					// color when it starts.
					ShouldAnimate = Animate; // Trigger when dot color needs to change, & stop if disconnected during charge.
					RaisePropertyChanged(() => IsCharging);
                    // Views tie dot reveal to BatteryLevel, so it is raised here even though it
                    // has not changed.
                    RaisePropertyChanged(() => BatteryLevel); // Revealed dots should animate or stop so we need to trigger it here
                }
            }
        }

        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                {
                    isConnected = value;
                    RaisePropertyChanged(() => IsConnected);
                }
            }
        }

        /// <summary>
        /// Plain value with no change notification; a view reads it when the animation starts.
        /// </summary>
        public float AnimationDuration
        {
            get { return animationDuration; }
            set { animationDuration = value; }
        }

        public BatteryLevel BatteryLevel
        {
            get { return batteryLevel; }
            set
            {
                {
                    batteryLevel = value;
                    ShouldAnimate = Animate;
                    RaisePropertyChanged(() => BatteryLevel);
                }
            }
        }

        /// <summary>
        /// Written by IsCharging and BatteryLevel; setting it directly holds only until either
        /// changes.
        /// </summary>
        public bool ShouldAnimate
        {
            get { return isAnimating; }
            set
            {
                {
                    isAnimating = value;
                    RaisePropertyChanged(() => ShouldAnimate);
                }
            }
        }
    }

    /// <summary>
    /// View Model for animated dots surrounding SRX batteries
    /// </summary>
    public class AnimatedChargingDotViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName]string name = null)
        {
            PropertyChanged.Raise(this, name);
        }

		/// <summary>
		/// Gets or sets the color of the stroke.
		/// Use Default color for dot
		/// Use Charging color for all dots on charins
		/// Use battery low color for animating dots on low battery
		/// </summary>
		/// <value>The color of the stroke.</value>
		public PelnoDor StrokeColor
        {
            get { return strokeColor; }
            set
            {
                strokeColor = value;
                OnPropertyChanged();
            }
        }
        PelnoDor strokeColor;

        /// <summary>
        /// Gets or sets the color of the battery low color
        /// </summary>
        /// <value>The color of the battery low</value>
		public PelnoDor BatteryLowColor
		{
			get { return batteryLowColor; }
			set
			{
				batteryLowColor = value;
				OnPropertyChanged();
			}
		}
		PelnoDor batteryLowColor;

        /// <summary>
        /// Gets or sets the color of the charging.
        /// </summary>
        /// <value>The color of the charging.</value>
		public PelnoDor ChargingColor
		{
			get { return chargingColor; }
			set
			{
				chargingColor = value;
				OnPropertyChanged();
			}
		}
		PelnoDor chargingColor;

        float strokeWidth;
        float radius;
		float maxScale;
		/// <summary>
		/// Gets or sets the width of the stroke.
		/// </summary>
		/// <value>The width of the stroke.</value>
		public float StrokeWidth
        {
            get { return strokeWidth; }
            set
            {
                strokeWidth = value;
                OnPropertyChanged();
            }
        }

		/// <summary>
		/// Gets or sets the radius.
		/// </summary>
		/// <value>The radius.</value>
		public float Radius
		{
			// Unlike the other properties, Radius raises no change notification, so it should be
			// set before a view binds.
			get { return radius; }
			set
			{
				radius = value;
			}
		}

        public float MaxScale
        {
            get { return maxScale; }
            set
            {
                maxScale = value;
                OnPropertyChanged();
            }
        }
    }

}
