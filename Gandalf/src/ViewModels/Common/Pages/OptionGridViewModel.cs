using System;
using System.Linq;
using Gandalf.Managers;

namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Option grid view model for use within iPads (landscape mode, on <see cref="QuestionsViewModel"/>),
    /// and iPhones (portrait mode, on <see cref="TagController"/>).
    /// </summary>
    public class OptionGridViewModel<T> : PageElementViewModel, IOptionGridViewModel
    {
        #region - Fields -

        /// <summary>
        /// Manager handling selection per child (cell) instance.
        /// </summary>
        readonly SelectionManager selectionManager;

        #endregion

        #region - Constructors -

        /// <summary>
        /// Intializes a new instance of <see cref="OptionGridViewModel"/>
        /// </summary>
        public OptionGridViewModel()
        {
            // Multi-select is on, but SelectedValue reflects only the first selected item.
            selectionManager = new SelectionManager(this, true);

            // subscribe to selection changes of the cells (items)
            selectionManager.SelectionChanged += (object sender, EventArgs e) => {

                var child = selectionManager.SelectedItems.FirstOrDefault() as OptionGridItemViewModel<T>;
                if (child != null)
                {
                    // This reads the typed SelectedValue declared by SelectableItemPageElementBase
                    // of T.
                    SelectedValue = child.SelectedValue;
                }
                else
                {
                    SelectedValue = default(T);
                }
            };
        }

        #endregion

        #region - Properties -

        /// <summary>
        /// A plain auto-property, so changes made from the selection handler raise no
        /// PropertyChanged.
        /// </summary>
        public T SelectedValue { get; set; }

        #endregion
    }
}
