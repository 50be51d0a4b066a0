using Common;

namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// PageElementViewModel that represents a choice in a collection, 
    /// and include a text and a icon representing the state the view model 
    /// is in. By integrating with the <see cref="ISelectionManager"/> instance, 
    /// the user can select a single item, or multile items which would then update 
    /// teh viewModel to indicate it's state in the collection.
    /// </summary>
    public class ChoicePageElementViewModel : SelectableItemPageElementBase
    {
        #region - Constructors -

        /// <summary>
        /// Intializes a new instance of <see cref="ChoicePageElementViewModel"/>
        /// </summary>
        public ChoicePageElementViewModel()
        {
        }

        /// <summary>
        /// Intializes a new instance of <see cref="ChoicePageElementViewModel"/>
        /// </summary>
        public ChoicePageElementViewModel(string text)
            : this()
        {
            // This local is never read afterwards.
            var greyText = PelnoDor.FromHex("6d6d72");

            // Text and icons are assigned through their setters, so each raises its own change
            // notification.
            this.Text = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft,
                Text = text,
            };

            this.SelectedIcon = new IconViewModel
            {
                IconName = "icon_dot_nudge_selected2_s",
                NormalColor = SelectedColor,
            };

            this.DeSelectedIcon = new IconViewModel
            {
                IconName = "icon_dot_nudge_default_s",
                NormalColor = DeselectedColor,
            };
		}

        #endregion

        /// <summary>
        /// This differs from the text constructor only in the selected icon name. It assigns the
        /// backing fields directly, so no change notifications are raised during creation.
        /// </summary>
        public static ChoicePageElementViewModel CreateDefaultWithText(string text)
        {
            return new ChoicePageElementViewModel{
				text = new LabelViewModel
				{
					FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft,
					Text = text,
				},
				selectedIcon = new IconViewModel
				{
                    IconName = "icon_dot_nudge_full_s",
					NormalColor = SelectedColor,
				},
				deSelectedIcon = new IconViewModel
				{
					IconName = "icon_dot_nudge_default_s",
					NormalColor = DeselectedColor,
				}
			};
        }

        #region - Properties -

        #region - Methods -

        /// <summary>
        /// Icon is computed from IsSelected, so its change must be announced whenever the selection
        /// flips.
        /// </summary>
        protected override void OnSelectedChanged()
        {
            base.OnSelectedChanged();
            this.RaisePropertyChanged("Icon");
        }

        /// <summary>
        /// These are static readonly fields, read from the theme once when the type initializes, so
        /// a later change to the theme does not reach them.
        /// </summary>
        private static readonly PelnoDor DeselectedColor = SharedThemeManager.LightTheme.Element;
        private static readonly PelnoDor SelectedColor = SharedThemeManager.LightTheme.Brand;

        #endregion

        LabelViewModel text;
        /// <summary>
        /// Gets the text the choice should display.
        /// </summary>
        public LabelViewModel Text
        {
            get { return this.text; }
            set
            {
                this.text = value;
                this.RaisePropertyChanged("Text");
            }
        }

        /// <summary>
        /// Has no setter; it depends on SelectedIcon, DeSelectedIcon and IsSelected.
        /// </summary>
        public IconViewModel Icon
        {
            get
            { 
                return this.IsSelected
                    ? this.SelectedIcon
                    : this.DeSelectedIcon; 
            }
        }

        IconViewModel selectedIcon;
        /// <summary>
        /// Gets the IconName used to color the selected icon.
        /// </summary>
        public IconViewModel SelectedIcon
        {
            get { return this.selectedIcon; }
            set
            {
                this.selectedIcon = value;
                this.RaisePropertyChanged("SelectedIcon");
            }
        }

        IconViewModel deSelectedIcon;
        /// <summary>
        /// Gets the IconName used to color the deselected icon.
        /// </summary>
        public IconViewModel DeSelectedIcon
        {
            get { return this.deSelectedIcon; }
            set
            {
                this.deSelectedIcon = value;
                this.RaisePropertyChanged("DeSelectedIcon");
            }
        }
        #endregion
    }

    /// <summary>
    /// PageElementViewModel that represents a choice in a collection, 
    /// and include a text and a icon representing the state the view model 
    /// is in. By integrating with the <see cref="ISelectionManager"/> instance, 
    /// the user can select a single item, or multile items which would then update 
    /// teh viewModel to indicate it's state in the collection.
    /// </summary>
    public class ChoicePageElementViewModel<T> : ChoicePageElementViewModel
    {
        #region - Constructors -

        /// <summary>
        /// Intializes a new instance of <see cref="ChoicePageElementViewModel"/>
        /// </summary>
        public ChoicePageElementViewModel()
        {
        }

        /// <summary>
        /// Intializes a new instance of <see cref="ChoicePageElementViewModel"/>
        /// </summary>
        public ChoicePageElementViewModel(string text, T value) : base(text)
        {
            // Stored in the untyped base property; the getter casts it back.
            this.SelectedValue = value;
        }

        #endregion

        #region - Properties -

        /// <summary>
        /// Gets the value that represents this choice when it is selected.
        /// </summary>
        public new T SelectedValue
        {
            // Returns default(T) whenever the stored object is not a T, including when it is null
            // or was set through the base type with a different type.
            get { return (base.SelectedValue is T) ? (T)base.SelectedValue : default(T); }
            set
            {
                base.SelectedValue = value;
                this.RaisePropertyChanged("SelectedValue");
            }
        }

        #endregion
    }

}
