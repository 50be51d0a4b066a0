using MvvmCross.Core.ViewModels;
using System.Linq.Expressions;

namespace Gandalf.ViewModels.Common
{
    /// <summary>
    /// Shows a "current / total" page label; CurrentPage is zero-based while the label is
    /// one-based.
    /// </summary>
    public class PaginatorViewModel : MvvmCross.Core.ViewModels.MvxViewModel
    {
        /// <summary>
        /// Added to the zero-based CurrentPage so page 0 of 5 reads "1 / 5".
        /// </summary>
        private const int PageOffset = 1 ;
        private int currentPage; // this is the plane holder for this fields. a property is liste below.

        /// <param name="totalPages">How many page does it take to display all items. firstPage starts at index zero.</param>
        /// <param name="currentPage">current Page</param>
        /// <param name="colorStyle">How ought this paginator appear</param>
        public PaginatorViewModel(int totalPages, int currentPage = 0, ColorStyles colorStyle = ColorStyles.Dark)
        {
            TotalPages = totalPages;
            CurrentPage = currentPage;

            // Built after CurrentPage is set, so the setter's null check skips the refresh during
            // construction and the label is filled here instead.
            PaginatorLabel = new LabelViewModel
            {
                Text = PaginatorText,
                FontStyle = SharedThemeManager.GetTheme(colorStyle).FontStyles.BodyCentered
            };

        }

        private string PaginatorText
        {
            get { return string.Format("{0} / {1}", CurrentPage + PageOffset, TotalPages); }
        }

        public int CurrentPage
        {
            get { return currentPage; }
            set
            {
                currentPage = value;
                // PaginatorLabel is still null while the constructor first assigns CurrentPage.
                if (PaginatorLabel != null)
                {
                    PaginatorLabel.Text = PaginatorText;
                    RaisePropertyChanged<LabelViewModel>(() => PaginatorLabel);
                }
            }
        }

        public int TotalPages { get; private set; }

        public LabelViewModel PaginatorLabel { get; private set; }

        /// <summary>
        /// Set a new TotalPages value.
        /// </summary>
        public void SetTotalPages(int totalPages)
        {
            TotalPages = totalPages;
            if (PaginatorLabel != null)
                PaginatorLabel.Text = PaginatorText;
            RaisePropertyChanged(() => PaginatorText);
        }
    }
}
