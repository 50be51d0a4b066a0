/*
 * Models a toggle button whose look switches with its selection. It keeps a separate background
 * colour, label model and icon model for the selected and unselected states. BackgroundColor,
 * TextViewModel and ImageViewModel expose whichever one matches IsSelected. When the selection
 * changes, OnSelectedChanged re-announces those three derived properties. Each state-specific
 * setter re-announces its derived property only when it belongs to the state now shown. The
 * generic subclass builds both labels from one text with the light theme's smart-button fonts,
 * builds icons that take the opposite state's background colour, and exposes the base
 * SelectedValue as a T.
 */
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
	using Resources;



	public class ToggleViewModel : SelectableItemPageElementBase
	{
		/// <summary>
		/// The defaults come from the light theme: Element for the border and selected background,
		/// Background for the unselected background, with a 1-wide border and corner radius 4.
		/// </summary>
		PelnoDor borderColor = Gandalf.SharedThemeManager.LightTheme.Element;
		float borderWidth = 1f;
		float cornerRadius = 4.0f;

		// Backgrounds
		PelnoDor selectedBackgroundColor = Gandalf.SharedThemeManager.LightTheme.Element;
		PelnoDor unselectedBackgroundColor = Gandalf.SharedThemeManager.LightTheme.Background;

		bool isEnabled = true;

		LabelViewModel selectedTextViewModel;
		LabelViewModel unselectedTextViewModel;

		Alignment verticalTextAlignment;

		IconViewModel selectedIconViewModel;
		IconViewModel unselectedIconViewModel;

		/// <summary>
		/// BackgroundColor, TextViewModel and ImageViewModel have no setters, so this is the only
		/// place their change is announced after a selection change.
		/// </summary>
		protected override void OnSelectedChanged()
		{
			base.OnSelectedChanged();

			// Notify changed properties from state
			RaisePropertyChanged(() => BackgroundColor);
			RaisePropertyChanged(() => TextViewModel);
			RaisePropertyChanged(() => ImageViewModel);
		}

		public PelnoDor SelectedBackgroundColor 
		{
			get { return selectedBackgroundColor; }
			set
			{ 
				selectedBackgroundColor = value;

				// A change to the colour of the state not shown raises nothing, because
				// BackgroundColor does not change until the selection flips.
				if(IsSelected)
					RaisePropertyChanged(() => BackgroundColor);
			}
		}

		public PelnoDor UnselectedBackgroundColor {
			get { return unselectedBackgroundColor; }
			set
			{ 
				unselectedBackgroundColor = value;

				if (!IsSelected)
					RaisePropertyChanged(() => BackgroundColor);
			}
		}

		public LabelViewModel SelectedTextViewModel
		{
			get { return selectedTextViewModel; }
			set
			{
				selectedTextViewModel = value;

				if (IsSelected) 
					RaisePropertyChanged(() => TextViewModel);
			}
		}
	
		public LabelViewModel UnselectedTextViewModel
		{
			get { return unselectedTextViewModel; }
			set
			{
				unselectedTextViewModel = value;

				if (!IsSelected)
					RaisePropertyChanged(() => TextViewModel);
			}
		}

		public IconViewModel SelectedIconViewModel 
		{
			get { return selectedIconViewModel; }
			set
			{
				selectedIconViewModel = value;

				if (IsSelected) 
					RaisePropertyChanged(() => ImageViewModel);
			}
		}

		public IconViewModel UnselectedIconViewModel 
		{
			get { return unselectedIconViewModel; }
			set
			{
				unselectedIconViewModel = value;
				if (!IsSelected)
					RaisePropertyChanged(() => ImageViewModel);
			}
		}

		public PelnoDor BorderColor
		{
			get { return borderColor; }
			set
			{
				borderColor = value;
				RaisePropertyChanged(() => BorderColor);
			}
		}

		public float BorderWidth
		{
			get { return borderWidth; }
			set
			{
				borderWidth = value;
				RaisePropertyChanged(() => BorderWidth);
			}
		}

		public float CornerRadius 
		{
			get { return cornerRadius; }
			set
			{
				cornerRadius = value;
				RaisePropertyChanged(() => CornerRadius);
			}
		}

		/// <summary>
		/// Derived on each read from IsSelected, so it needs no backing field and always matches
		/// the current state.
		/// </summary>
		public PelnoDor BackgroundColor
		{
			get { return IsSelected ? SelectedBackgroundColor : UnselectedBackgroundColor; }
		}

		public LabelViewModel TextViewModel
		{
			get { return IsSelected ? SelectedTextViewModel : UnselectedTextViewModel; }
		}

		public Alignment VerticalTextAlignment
		{
			get { return verticalTextAlignment; }
			set
			{
				verticalTextAlignment = value;
				RaisePropertyChanged(() => VerticalTextAlignment);
			}
		}

		public IconViewModel ImageViewModel
		{
			get { return IsSelected ? SelectedIconViewModel : UnselectedIconViewModel; }
		}

		/// <summary>
		/// Stored on this class and raised through SetProperty; it is separate from the selection
		/// state.
		/// </summary>
		public bool IsEnabled {
			get { return this.isEnabled; }
			set{
				SetProperty (ref isEnabled, value);
			}
		}
	}

	/// <summary>
	/// Adds a typed value, an environment ID and ready-made labels and icons to the toggle. All
	/// constructors end in the five-argument one; the parameterless one uses empty text,
	/// default(T), no icons and ID 0.
	/// </summary>
	public class ToggleViewModel<T> : ToggleViewModel
	{
		private const string DefaultText = "";
		private const string DefaultSelectedImageName = null;
		private const string DefaultUnselectedImageName = null;
		private const uint DefaultEnvironmentID = 0;
		private static readonly T DefaultValue = default(T);

		public ToggleViewModel() : this(DefaultText, DefaultValue, DefaultSelectedImageName, DefaultUnselectedImageName, DefaultEnvironmentID) { }

        public ToggleViewModel(string text, T value) : this(text, value, null, null, DefaultEnvironmentID) { }
		public ToggleViewModel(string text, T value, string selectedIconName, string unselectedIconName = null, uint enviromentID = 0)
		{
			// Goes through the typed SelectedValue below, which stores the value in the base
			// property.
			SelectedValue = value;
			EnvironmentID = enviromentID;

			UnselectedTextViewModel = new LabelViewModel
			{
				FontStyle = Gandalf.SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter,
				Text = text
			};

			SelectedTextViewModel = new LabelViewModel
			{
				FontStyle = Gandalf.SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenterSelected,
				Text = text
			};

			if (selectedIconName != null)
			{
				// Field initialisers have run before this body, so UnselectedBackgroundColor
				// already holds the light theme's Background here. A selected icon therefore takes
				// that colour and stands out on the Element background. The colour is copied once,
				// so later background changes do not recolour the icon.
				SelectedIconViewModel = new IconViewModel
				{
					IconName = selectedIconName,
					NormalColor = UnselectedBackgroundColor
				};
			}

			// Use the same icon for unselected image
			unselectedIconName = unselectedIconName ?? selectedIconName;

			if (unselectedIconName != null)
			{
				UnselectedIconViewModel = new IconViewModel
				{
					IconName = unselectedIconName,
					NormalColor = SelectedBackgroundColor
				};
			}
		}

		/// <summary>
		/// This hides the base property. The getter returns default(T) when the stored value is not
		/// a T; for a ToggleViewModel&lt;int&gt; with nothing stored, it reads 0. Code holding a
		/// plain ToggleViewModel reference sees the untyped base value instead.
		/// </summary>
		public new T SelectedValue
		{
			get { return base.SelectedValue is T ? (T) base.SelectedValue : default(T); }
			set { base.SelectedValue = value; }
		}

		public uint EnvironmentID {
			get;
			set;
		}
	}
}
