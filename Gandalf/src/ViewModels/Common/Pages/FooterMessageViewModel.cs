/*
 * Holds a footer label and a background color. The factory builds a tiny footer text on the
 * message header background, with an indentation level of -1.
 */
using Gandalf.ROS.Common;

namespace Gandalf.ViewModels.Common.Pages
{
	public class FooterMessageViewModel : PageElementViewModel
	{
		private LabelViewModel message;

		public LabelViewModel Message
		{
			get { return message; }
			set
			{
				message = value;
				RaisePropertyChanged<LabelViewModel>(() => Message);
			}
		}

		/// <summary>
		/// A plain auto-property: unlike Message, setting it raises no PropertyChanged.
		/// </summary>
		public PelnoDor BackgroundColor { get; set; }

		public static FooterMessageViewModel CreateFooterMessageWithText(string text)
		{
			return new FooterMessageViewModel
			{
				Message = RosStylingHelper.CreateTinyFooterText(text),
				BackgroundColor = RosStylingHelper.MessageHeaderBackgroundColor,
				IndentationLevel = -1.0f
			};
		}
	}
}
