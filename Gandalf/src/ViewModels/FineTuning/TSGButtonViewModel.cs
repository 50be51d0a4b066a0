/*
 * Bindable state for one tile-style button: colors, a title split over up to three lines,
 * selection, enabled state, a value string, images and a click command. The constructor sets
 * default normal and disabled colors from the dark theme, and the creator fills in everything
 * else. SetTitleText is the path that keeps Title and the three line properties consistent, while
 * the Title setter alone leaves the lines as they are. Every setter goes through SetProperty, so
 * bindings are notified only on a real change.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.FineTuning
{
    public class TSGButtonViewModel : MvxViewModel
    {
        public TSGButtonViewModel()
        {
            this.DisabledColor = SharedThemeManager.DarkTheme.DividerSubtle;
            this.NormalColor = SharedThemeManager.DarkTheme.Brand;
        }

        /// <summary>
        /// Splits the title on single spaces and puts the first three words into TitleLine1,
        /// TitleLine2 and TitleLine3, with a blank string for each missing word; any words past the
        /// third are dropped. For example, "Ocean waves on shore" gives "Ocean", "waves" and "on".
        /// The lines are rewritten only when the title itself changed, so repeating the same title
        /// leaves the lines alone. The title must not be null, because Split is called on it first.
        /// </summary>
        public void SetTitleText(string title)
        {
            string[] words = title.Split(' ');
            if (SetProperty(ref this.title, title))
            {
                TitleLine1 = words.Length > 0 ? words[0] : "";
                TitleLine2 = words.Length > 1 ? words[1] : "";
                TitleLine3 = words.Length > 2 ? words[2] : "";
            }
        }

        /// <summary>
        /// Starts true, unlike Selected and Enabled, which start false.
        /// </summary>
        bool interactiveMode = true;
        public bool Interactive
        {
            get
            {
                return interactiveMode;
            }
            set
            {
                if (SetProperty(ref interactiveMode, value))
                {
                }
            }
        }

        PelnoDor normalColor;
        public PelnoDor NormalColor
        {
            get
            {
                return normalColor;
            }
            set
            {
                if (SetProperty(ref normalColor, value))
                {
                }
            }
        }

        PelnoDor disabledColor;
        public PelnoDor DisabledColor
        {
            get
            {
                return disabledColor;
            }
            set
            {
                if (SetProperty(ref disabledColor, value))
                {
                }
            }
        }

        string title ;
        public string Title
        {
            get
            {
				return title;
            }
            set
            {
				if (SetProperty(ref title, value))
				{
				}
            }
        }

		string titleLine1;
		public string TitleLine1
		{
			get
			{
				return titleLine1;
			}
			set
			{
				if (SetProperty(ref titleLine1, value))
				{
				}
			}
		}

		string titleLine2;
		public string TitleLine2
		{
			get
			{
                return titleLine2;
			}
			set
			{
                if (SetProperty(ref titleLine2, value))
				{
				}
			}
		}

		string titleLine3;
		public string TitleLine3
		{
			get
			{
                return titleLine3;
			}
			set
			{
                if (SetProperty(ref titleLine3, value))
				{
				}
			}
		}

        IMvxCommand clickCommand;
        public IMvxCommand Click
        {
            get { return clickCommand; }
            // Only code inside this assembly can assign the command; views can only read and
            // invoke it.
            internal set
            {
                SetProperty(ref clickCommand, value);
            }
        }

        bool selected;
        public bool Selected
        {
            get { return selected; }
            set
            {
                if (SetProperty(ref selected, value))
                {
                }
            }
        }

        /// <summary>
        /// Starts false, so a button stays disabled until its creator sets this.
        /// </summary>
        private bool enabled;
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (SetProperty(ref enabled, value))
                {
                }
            }
        }

        private string unifiedValue;
        /// <summary>
        /// Identifies the button to its owner; the natural-sound model compares this string to
        /// decide which button is selected.
        /// </summary>
        public string Value
        {
            get { return unifiedValue; }
            set
            {
                if (SetProperty(ref unifiedValue, value))
                {
                }
            }
        }

        private string backgroundImage;
        public string BackgroundImage
        {
            get 
            { 
                return backgroundImage; 
            }
            set
            {
                if (SetProperty(ref backgroundImage, value))
                {
                }
            }
        }

        private string iconName;

        public string IconName
        {
            get => iconName;
            set => SetProperty(ref iconName, value);
        }
    }
}
