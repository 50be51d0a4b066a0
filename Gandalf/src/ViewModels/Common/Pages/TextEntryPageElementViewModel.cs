namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Represents a view model that can be used to
    /// create a text entry page element.
    /// </summary>
    public class TextEntryPageElementViewModel : BaseTextEntryPageElementViewModel
    {
        #region - Constructors -

        /// <summary>
        /// Initializes a new instance of <see cref="TextEntryPageElementViewModel"/>
        /// </summary>
        public TextEntryPageElementViewModel() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="TextEntryPageElementViewModel"/>
        /// </summary>
        public TextEntryPageElementViewModel(string text) : base(text)
        {
        }
        #endregion
    }
}
