namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Adds nothing to the base class; only the type itself differs.
    /// </summary>
    public class LargeTextEntryPageElementViewModel : BaseTextEntryPageElementViewModel
    {
        #region - Constructors -

        /// <summary>
        /// Intializes a new instance of <see cref="LargeTextEntryPageElementViewModel"/>
        /// </summary>
        public LargeTextEntryPageElementViewModel()
            : base()
        {
        }

        /// <summary>
        /// Intializes a new instance of <see cref="LargeTextEntryPageElementViewModel"/>
        /// </summary>
        public LargeTextEntryPageElementViewModel(string text)
            : base(text)
        {
        }

		/// <summary>
		/// Intializes a new instance of <see cref="LargeTextEntryPageElementViewModel"/>
		/// </summary>
		public LargeTextEntryPageElementViewModel(string text, string template)
			: base(text, template)
		{
		}

		#endregion
	}
}
