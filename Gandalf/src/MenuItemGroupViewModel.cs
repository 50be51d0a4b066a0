using System.Collections.ObjectModel;
using MvvmCross.Core.ViewModels;

namespace Gandalf
{
    /// <summary>
    /// A single group within a menu. Contains a set of items in the group and optional header and footer text that will be displayed above/below the items
    /// </summary>
    public class MenuItemGroupViewModel : MvxViewModel
    {
        /// <summary>
        /// Setters raise change notifications only when the value really changes, to avoid needless
        /// view refreshes.
        /// </summary>
        private string headerText;
        private string footerText;
        private ObservableCollection<MenuSimpleItemViewModel> items = new ObservableCollection<MenuSimpleItemViewModel>();

        public string HeaderText
        {
            get { return headerText; }
            set
            {
                if (value != headerText)
                {
                    headerText = value;
                    RaisePropertyChanged(() => HeaderText);
                }
            }
        }

        public string FooterText
        {
            get { return footerText; }
            set
            {
                if (value != footerText)
                {
                    footerText = value;
                    RaisePropertyChanged(() => FooterText);
                }
            }
        }

        /// <summary>
        /// Replacing the whole collection raises Items; changes inside the current collection are
        /// reported by the collection itself.
        /// </summary>
        public ObservableCollection<MenuSimpleItemViewModel> Items
        {
            get { return items; }
            set
            {
                if (!Equals(value, items))
                {
                    items = value;
                    RaisePropertyChanged(() => Items);
                }
            }
        }
    }
}
