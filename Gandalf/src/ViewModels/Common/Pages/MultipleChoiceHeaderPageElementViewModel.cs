/*
 * Extends a choice so that selecting it reveals a divider and an optional set of child choices,
 * and deselecting it hides them again. The children get their own selection manager, which is set
 * up in the constructor and fed in OnSelectedChanged: children are tracked only while the header
 * is selected. Whenever that selection changes, the first selected child's value and instance are
 * copied into SelectedValue and SelectedChild, and navigation stays blocked until some child is
 * selected. With no children, it behaves like its base choice.
 */
using System;
using System.Linq;

namespace Gandalf.ViewModels.Common.Pages
{
    public class MultipleChoiceHeaderPageElementViewModel<T> : ChoicePageElementViewModel<T>, IMultipleChoiceHeaderPageElementViewModel
    {
        #region - Constructors -

        /// <summary>
        /// Intializes a new instance of <see cref="MultipleChoiceHeaderPageElementViewModel"/>.
        /// </summary>
        /// <param name="text">The text to display</param>
        /// <param name="children"></param>
        public MultipleChoiceHeaderPageElementViewModel(string text, T value, ChoicePageElementViewModel<T>[] children = null)
            : base(text, value)
        {
            this.children = children;

            this.Text = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft,
                Text = text
            };
            this.Divider = new DividerPageElementViewModel();
            this.selectionManager = new Gandalf.Managers.SelectionManager(this, false);

            if(children != null)
            {
                // Stops the base from setting BlocksNavigation from the header's own selection, so
                // only the child-selection rules below decide it.
                this.UpdateNavigationOnSelectedChanged = false;
                this.selectionManager.SelectionChanged += (object sender, EventArgs e) => {
                    
                    this.BlocksNavigation = this.selectionManager.SelectedItemsCount < 1;
                    
                    // Only the first selected child is mirrored; if none is selected, the header's
                    // value falls back to default(T), not to the value given to the constructor.
                    var child = this.selectionManager.SelectedItems.FirstOrDefault() as ChoicePageElementViewModel<T>;
                    if (child != null)
                    {
                        this.SelectedValue = child.SelectedValue;
                        this.SelectedChild = child;
                    }
                    else
                    {
                        this.SelectedValue = default(T);
                        this.SelectedChild = null;
                    }
                };
            }
        }

        #endregion

        #region - Fields -

        readonly ChoicePageElementViewModel<T>[] children;

        readonly Gandalf.Managers.SelectionManager selectionManager;
        ChoicePageElementViewModel<T> selectedChild;

        /// <summary>
        /// One divider instance is added and removed on every toggle, so it never appears twice.
        /// </summary>
        readonly DividerPageElementViewModel Divider;

        #endregion

        #region - Properties -

        /// <summary>
        /// Gets the current child if might have been selected from a group
        /// of <see cref="ChoicePageElementViewModel"/> instances. Utilizes a <see cref="Gandalf.Managers.SelectionManager"/> to control the 
        /// selection logic internally.
        /// </summary>
        public ChoicePageElementViewModel<T> SelectedChild
        {
            get { return this.selectedChild; }
            private set
            {
                this.selectedChild = value;
                this.RaisePropertyChanged("SelectedChild");
            }
        }

        #endregion

        #region - Methods -

        protected override void OnSelectedChanged()
        {
            base.OnSelectedChanged();

            if (this.children != null)
            {
                if (this.IsSelected)
                {
                    // The divider is added before the children, so it comes first in
                    // ChildElements.
                    this.ChildElements.Add(this.Divider);
                }
                else
                {
                    this.ChildElements.Remove(this.Divider);
                }

                foreach (var child in this.children)
                {
                    if (this.IsSelected)
                    {
                        this.ChildElements.Add(child);
                        this.selectionManager.Track(child);
                    }
                    else
                    {
                        this.ChildElements.Remove(child);
                        this.selectionManager.UnTrack(child);
                    }
                }

                // Selected with no child chosen blocks navigation, and so does being deselected.
                // Navigation opens only when the header is selected and at least one child is
                // selected.
                this.BlocksNavigation = !this.IsSelected || !(this.selectionManager.SelectedItemsCount > 0);
            }
        }

        #endregion
    }
}
