using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    /// <summary>
    /// Icon state for binding, covering the name, tint, mirroring and frame animation settings.
    /// </summary>
    public class IconViewModel : UISelectorViewModel
    {
        string iconName;

        public string IconName {
            get {
                return iconName;
            }
            // Unlike the other properties, this one notifies even when the value is unchanged.
            set {
                iconName = value;
                RaisePropertyChanged("IconName");
            }
        }

        bool isInderterminate;

        /// <summary>
        /// Raised only when the value changes.
        /// </summary>
        public bool IsIndeterminate {
            get {
                return isInderterminate;
            }
            set {
                if (isInderterminate != value) {
                    isInderterminate = value;
                    RaisePropertyChanged ("IsIndeterminate");
                }
            }
        }

		private bool mirrored = false;

		/// <summary>
		/// If true, will mirror the image, otherwise, not
		/// </summary>
		public bool Mirrored {
			get {
				return mirrored;
			}
			set {
				if (mirrored != value) {
					mirrored = value;
					RaisePropertyChanged ("Mirrored");
				}
			}
		}


		private bool animated = false;

		/// <summary>
		/// Will animate the image if true, otherwise still
		/// </summary>
		public bool Animated {
			get {
				return animated;
			}
			set {
				if (animated != value) {
					animated = value;
					RaisePropertyChanged ("Animated");
				}
			}
		}

		/// <summary>
		/// For example, a base of 1 with a count of 12 cycles through frames 1 to 12.
		/// </summary>
		private int animationImageBaseIndex = 0;

		/// <summary>
		/// Used for animation; when the images animate, this is the base
		/// index to animate the images from. This is the starting index,
		/// offset by other parameters
		/// </summary>
		public int AnimationImageBaseIndex {
			get {
				return animationImageBaseIndex;
			}
			set {
				if (animationImageBaseIndex != value) {
					animationImageBaseIndex = value;
					RaisePropertyChanged ("AnimationImageBaseIndex");
				}
			}
		}

		private int animationImageCount = 0;

		/// <summary>
		/// Used for animation; when the images animate, this is the 
		/// total number of images to animate from the base offset index
		/// for AnimationImageBaseIndex. This determines how many images
		/// to cycle through
		/// </summary>
		public int AnimationImageCount {
			get {
				return animationImageCount;
			}
			set {
				if (animationImageCount != value) {
					animationImageCount = value;
					RaisePropertyChanged ("AnimationImageCount");
				}
			}
		}

		private float animationDuration = 0;

		/// <summary>
		/// Length of time in seconds for the full animation
		/// </summary>
		public float AnimationDuration {
			get {
				return animationDuration;
			}
			set {
				if (animationDuration != value) {
					animationDuration = value;
					RaisePropertyChanged ("AnimationDuration");
				}
			}
		}

		private bool animationFlyback = false;

		/// <summary>
		/// If true, when the animation cycling completes, it will 
		/// flyback and do it again from AnimationImageBaseIndex
		/// </summary>
		public bool AnimationFlyback {
			get {
				return animationFlyback;
			}
			set {
				if (animationFlyback != value) {
					animationFlyback = value;
					RaisePropertyChanged ("AnimationFlyback");
				}
			}
		}
	}
}
