/*
 * Builds the state of an alert icon with two animated rings around it. The constructor creates
 * both rings with the same colour and radius, then sets the icon and the tap action. It starts
 * with AnimationDuration at 3 and with animation off. The tap action flips IsAnimating, and that
 * change is raised so a bound view can start or stop the rings. Only AlertIcon, IsAnimating and
 * TapAction raise change notifications; AnimationDuration and the Rings collection reference do
 * not.
 */
namespace Gandalf.ViewModels.Common
{
    using System.Collections.ObjectModel;
    using MvvmCross.Core.ViewModels;
    using System;

	public class AnimatedAlertViewModel : MvxViewModel 
	{
		/// <summary>
		/// Static readonly, so the dark theme's alert colour is read once, when the class is first
		/// initialised, and is shared by every alert's rings.
		/// </summary>
		private static readonly PelnoDor DefaultStrokeColor = SharedThemeManager.DarkTheme.Alert;

		private const string AlertIconName = "con_alert_m";
		private const float DefaultRadius = 15;

		IconViewModel alertIcon;
		float animationDuration;
		bool isAnimating;
		Action<AnimatedAlertViewModel> tapAction;

		public ObservableCollection<AnimatedAlertRingViewModel> Rings { get; private set; } = new ObservableCollection<AnimatedAlertRingViewModel>();

		public AnimatedAlertViewModel()
		{
			var firstRing = new AnimatedAlertRingViewModel()
			{
				StrokeColor = DefaultStrokeColor,
				StrokeWidth = 1.5f,
				MaxScale = 1.5f,
				Radius = DefaultRadius
			};
			// The second ring differs only in being thinner (0.6 against 1.5) and in growing
			// further (scale 2.0 against 1.5).
			var secondRing = new AnimatedAlertRingViewModel()
			{
				StrokeColor = DefaultStrokeColor,
				StrokeWidth = 0.6f,
				MaxScale = 2.0f,
				Radius = DefaultRadius
			};
			Rings.Add(firstRing);
			Rings.Add(secondRing);

			AlertIcon = new IconViewModel()
			{
				NormalColor = PelnoDor.Empty,
				IconName = AlertIconName
			};

			// The action takes the alert as its argument rather than capturing this, so whoever
			// invokes it passes the model in; each call toggles the state, false to true to false.
			TapAction = (AnimatedAlertViewModel x) => x.IsAnimating = !x.IsAnimating;

			AnimationDuration = 3;
			IsAnimating = false;
		}


		public IconViewModel AlertIcon 
		{
			get { return alertIcon; }
			set
			{
				alertIcon = value;
				RaisePropertyChanged(() => AlertIcon);
			}
		}

		public float AnimationDuration 
		{
			get { return animationDuration; }
			set 
			{
				animationDuration = value;
			}
		}

		public bool IsAnimating 
		{
			get { return isAnimating; }
			set 
			{
				isAnimating = value;
				RaisePropertyChanged(() => IsAnimating);
			}
		}

		public Action<AnimatedAlertViewModel> TapAction 
		{
			get { return tapAction; }
			set 
			{ 
				tapAction = value;
				RaisePropertyChanged(() => TapAction);
			}
		}
	}

}
