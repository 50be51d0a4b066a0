namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Page element for a message fetched from the Dispenser API.
    /// </summary>
    public class MessageFromDispenserPageElementViewModel : PageElementViewModel
    {
        #region - Properties -

        /// <summary>
        /// Gets/sets the message.
        /// </summary>
        public LabelViewModel Message { get; set; }

        /// <summary>
        /// Gets/sets the background color of the view.
        /// </summary>
        public PelnoDor BackgroundColor { get; set; }
        #endregion

        #region - Constructors -

        /// <summary>
        /// Intializes a new instance of <see cref="MessageFromDispenserPageElementViewModel"/>
        /// </summary>
        public MessageFromDispenserPageElementViewModel()
        {
        }

        #endregion
    }
}
