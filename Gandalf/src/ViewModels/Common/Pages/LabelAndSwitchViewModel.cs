/*
 * Pairs a label with a switch view model over a background color. Message and SwitchViewModel
 * raise PropertyChanged on every set, but BackgroundColor does not. The factory builds a
 * ready-made option row.
 */
namespace Gandalf.ViewModels.Common.Pages
{
	public class LabelAndSwitchViewModel : PageElementViewModel
	{
		private LabelViewModel message;		
		private SwitchViewModel switchViewModel;

		public LabelViewModel Message
		{
			get { return message; }
			set
			{
				message = value;
				RaisePropertyChanged<LabelViewModel>(() => Message);
			}
		}

		public SwitchViewModel SwitchViewModel
		{
			get { return switchViewModel; }
			set
			{
				switchViewModel = value;
				RaisePropertyChanged<SwitchViewModel>(() => SwitchViewModel);
			}
		}

		public PelnoDor BackgroundColor { get; set; }

		/// <summary>
		/// The theme background is only a default; object initializers such as the one in the
		/// factory run after this constructor and override it.
		/// </summary>
		public LabelAndSwitchViewModel()
		{
            BackgroundColor = SharedThemeManager.LightTheme.Background;
		}

	    /// <summary>
	    /// Builds a label in the spaced left body style and an enabled switch that starts at
	    /// switchValue and uses the brand color when selected. The background is cellBgColor
	    /// instead of the constructor default.
	    /// </summary>
	    public static LabelAndSwitchViewModel CreateLabelAndSwitchViewModel(string optionText, PelnoDor cellBgColor, bool switchValue)
	    {
	        return new LabelAndSwitchViewModel
	        {
	            Message = new LabelViewModel
	            {
	                FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeftSpaced,
                    Text = optionText,
                },
                BackgroundColor = cellBgColor,                
                SwitchViewModel = new SwitchViewModel
                {
                    Enabled = true,
                    SelectedValue = switchValue,
                    SelectedColor = SharedThemeManager.LightTheme.Brand
                },
            };
        }
    }
}
