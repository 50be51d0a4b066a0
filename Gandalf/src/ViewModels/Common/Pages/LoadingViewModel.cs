/*
 * Holds a message and its font style; Message raises PropertyChanged only when the new text
 * differs, while MessageStyle never notifies.
 */
namespace Gandalf.ViewModels.Common.Pages
{
	public class LoadingViewModel : PageElementViewModel
	{
		private string message;

		public string Message
		{
			get { return message; }
			set
			{
				if (value == message)
					return;

				message = value;
				RaisePropertyChanged<string>(() => Message);
			}
		}

		public FontStyle MessageStyle { get; set; } = SharedThemeManager.LightTheme.FontStyles.HeaderCenter;

		public LoadingViewModel()
		{}

	}
}
