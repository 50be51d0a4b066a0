using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Favorites
{
    /// <summary>
    /// Base class for section rows. It holds only the expanded flag.
    /// </summary>
    public class SectionElementViewModel : MvxViewModel
    {
        private bool _isExpand;
        /// <summary>
        /// Gets or sets a flag to indicate whether the section is expanded or collapsed.
        /// </summary>
        /// <value><c>true</c> if this instance is expand; otherwise, <c>false</c>.</value>
        public bool IsExpand
        {
            get { return this._isExpand; }
            // Notifies on every assignment, including when the value is unchanged, so views re-run
            // their expand or collapse handling.
            set { this._isExpand = value; this.RaisePropertyChanged("IsExpand"); }
        }
    }
}
