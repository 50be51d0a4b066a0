namespace Gandalf.ViewModels.Common.Pages
{
	/// <summary>
	/// Represents an abstract page element view model that can be 
	/// overrided to try and compose more complex page elementsz 
	/// that can potentially include text edit 
	/// </summary>
	public abstract class BaseTextEntryPageElementViewModel : PageElementViewModel
    {
        /// <summary>
        /// This constant is never referenced.
        /// </summary>
        const string DebugPrefix = "#### BaseTextEntryPageElementViewModel";

		#region - Constructors -

		/// <summary>
		/// Initializes a new instance of <see cref="BaseTextEntryPageElementViewModel"/>.
		/// </summary>
		protected BaseTextEntryPageElementViewModel()
			: this(string.Empty)
		{
		}

		/// <summary>
		/// Initializes a new instance of <see cref="BaseTextEntryPageElementViewModel"/>.
		/// </summary>
		protected BaseTextEntryPageElementViewModel(string text, string templateText = null)
		{
			this.TextViewModel = new LabelViewModel
			{
				FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft,
				Text = text
			};
			this.TintColor = SharedThemeManager.LightTheme.Brand;
			this.TextBackgroundColor = SharedThemeManager.LightTheme.BackgroundDialog;
			this.TemplateText = new LabelViewModel
			{
				FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft,
				Text = templateText
			};
		}

		#endregion

		#region - Properties -

		/// <summary>
		/// Gets/sets the text provided by the user.
		/// </summary>
		public LabelViewModel TextViewModel
		{
			get { return this.textViewModel; }
			set
			{
				this.textViewModel = value;
				this.RaisePropertyChanged("TextViewModel");
			}
		}

		/// <summary>
		/// Gets/sets the color of the text border.
		/// </summary>
		public PelnoDor TintColor
		{
			get { return this.tintColor; }
			set
			{
				this.tintColor = value;
				this.RaisePropertyChanged("TintColor");
			}
		}

		/// <summary>
		/// Gets/sets the text entry fields background color.
		/// </summary>
		public PelnoDor TextBackgroundColor
		{
			get { return this.textBackgroundColor; }
			set
			{
				this.textBackgroundColor = value;
				this.RaisePropertyChanged("TextBackgroundColor");
			}
		}

		#region PropertiesToMoveToDerived

		/// <summary>
		/// Gets/sets max text length.
		/// </summary>
		public int? MaxLength
		{
			get { return this.maxLength; }
			set
			{
				this.SetProperty(ref this.maxLength, value);

				// Shortens existing text that is longer than the new limit; for example, text of
				// length 10 with a limit of 4 keeps the first 4 characters. A negative limit would
				// make Substring throw.
				if (value.HasValue && this.TextViewModel != null && this.TextViewModel.Text != null && this.TextViewModel.Text.Length > value) 
				{
					var text = this.TextViewModel.Text;
					this.TextViewModel.Text = text.Substring(0, value.Value);
				}
			}
		}

		/// <summary>
		/// Gets/sets border width.
		/// </summary>
		public float BorderWidth
		{
			get { return this.borderWidth; }
			set { this.SetProperty(ref this.borderWidth, value); }
		}

		/// <summary>
		/// Gets or sets the text template used when entering text into fields.
		/// </summary>
		/// <value>The text template.</value>
		public LabelViewModel TemplateText
		{
			get { return this.templateText; }
			set { this.SetProperty(ref this.templateText, value); }    
		}
		#endregion // PropertiesToMoveToDerived

		#region - Fields -
		LabelViewModel textViewModel;
		PelnoDor tintColor;
		PelnoDor textBackgroundColor;
		int? maxLength;
		float borderWidth;
		LabelViewModel templateText;

		#endregion

		#endregion
	}
}
