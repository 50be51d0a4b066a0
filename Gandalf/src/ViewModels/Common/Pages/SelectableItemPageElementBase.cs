using System;
using Common;

namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Represents a base, concreate implementation of <see cref="ISelectableItemPageElement"/>
    /// </summary>
    public abstract class SelectableItemPageElementBase : PageElementViewModel, ISelectableItemPageElement
    {
        #region - Constructors -

        #endregion

        #region - Events -

        /// <summary>
        /// Occurs when the <see cref="IsSelected"/> property value has changed
        /// </summary>		
        public event EventHandler SelectedChanged;

        /// <summary>
        /// Raises the <see cref="SelectedChanged"/> event.
        /// </summary>
        protected virtual void OnSelectedChanged()
        {
            // Derived types that compute BlocksNavigation themselves turn this off.
            if (this.UpdateNavigationOnSelectedChanged)
                this.BlocksNavigation = !this.IsSelected;
            this.SelectedChanged.Raise(this);
        }

        #endregion

        #region - Properties -

        bool isSelected;

        /// <summary>
        /// Gets/sets a value indicating whether the <see cref="ISelectableItemPageElement"/> is selected
        /// </summary>
        public virtual bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                // Setting the current value does nothing, so SelectedChanged fires only on a real
                // change.
                if (value == this.isSelected)
                    return;

                this.isSelected = value;
                this.RaisePropertyChanged("IsSelected");

                // Runs after IsSelected has been raised, so overrides already see the new state.
                this.OnSelectedChanged();
            }
        }

        /// <summary>
        /// Gets/sets a value indicating whether or not selection of this 
        /// element should cause all other elements to deselect. The default
        /// value is <see cref="T:false"/>
        /// </summary>
        public bool ClearsSelectionOnSelect { get; set; }

        /// <summary>
        /// Gets a reference to the pageelement for ease of implementation
        /// for <see cref="ISelectableItemPageElement"/> instances that 
        /// exhibit page element characteristics as well.
        /// </summary>
        PageElementViewModel ISelectableItemPageElement.PageElement
        {
            get { return this; }
        }

        /// <summary>
        /// Gets/sets a value that can be set to any value for the view model to 
        /// act as a component that can indicate with one or more other selectable
        /// items. Ex: A multple selection menu page with only one selectable
        /// item (a checkbox) in each cell. When switching between cells, you might
        /// want to check the state in the underlying data model and translate that
        /// and set the state of the selection item. In order trigger selection back
        /// to the parent view model, it would be giving a value that logically represent
        /// its data from the parent.
        /// </summary>
        public object SelectedValue { get; set; }

        /// <summary>
        /// Gets/sets a value indicating whether the cell should be considered when
        /// the blocknavigation property value is calculated. By default, selecting
        /// a cell, will update the blocksNavigation property to indicate if the 
        /// state of the cells would allow user to continue from the page.
        /// </summary>
        protected bool UpdateNavigationOnSelectedChanged { get; set; } = true;

        #endregion
    }

    /// <summary>
    /// Specialized subclass of <see cref="SelectableItemPageElementBase"/> 
    /// to allow selection of instances and trigger an event, that provides
    /// pageelement instance an already assigned typed attribute that refelcts
    /// it's logical state in the page.
    /// </summary>
    public abstract class SelectableItemPageElementBase<T> : SelectableItemPageElementBase
    {
        /// <summary>
        /// This hides the base SelectedValue rather than wrapping it, so the object value and the
        /// typed value are stored separately and can differ.
        /// </summary>
        public new T SelectedValue { get; set; }
    }
}
