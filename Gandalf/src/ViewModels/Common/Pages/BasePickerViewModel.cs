using System;
using System.Collections.Generic;
using System.Linq;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.Managers;

namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Picker page element viewmodel used to give the user a
    /// configurable list of options to select from.
    /// </summary>
    public abstract class BasePickerViewModel<T> : ChoicePageElementViewModel<T>
    {
        #region - Constructors -

        /// <summary>
        /// Constructs a new instance of the <see cref="BasePickerViewModel{T}"/>
        /// </summary>
        protected BasePickerViewModel()
        {
            // A separate manager from any in the base class, so only the choices passed to Track
            // take part in this picker's selection.
            this.SelectionManager = new SelectionManager(this, false);
            // Single selection, which SelectedValues relies on.
            this.SelectionManager.AllowMultiSelect = false;
            // Navigation blocking comes from the selection count in OnSelectionChanged, not from
            // the picker's own IsSelected state.
            this.UpdateNavigationOnSelectedChanged = false;

            // Removed again in Dispose(true) before the manager is disposed.
            this.SelectionManager.SelectionChanged += SelectionManager_SelectionChanged;
        }

        /// <summary>
        /// Method that can be overridden and called when the selected status of a
        /// choice has changed.
        /// </summary>
        protected virtual void OnSelectionChanged()
        {
            // Navigation stays blocked until at least one choice is selected; zero selected blocks
            // it.
            this.BlocksNavigation = this.SelectionManager.SelectedItemsCount < 1;
        }

        #endregion

        #region - Properties -

        /// <summary>
        /// Backing field for '<see cref="Choices"/>'
        /// </summary>
        List<ToggleViewModel<T>> choices = new List<ToggleViewModel<T>>();

        /// <summary>
        /// Gets the list of options that user can choose from.
        /// </summary>
        public IEnumerable<ToggleViewModel<T>> ChoiceElements
        {
            // AsEnumerable hides the List type, but it is still the same live list, not a copy.
            get { return this.Choices.AsEnumerable(); }
        }

        /// <summary>
        /// Gets the direct Reference to the collection of <see cref="ToggleViewModel"/>
        /// </summary>
        protected List<ToggleViewModel<T>> Choices
        {
            get { return this.choices; }
            private set { this.choices = value; }
        }

        /// <summary>
        /// Gets access to a seperate selectionmanager from the base, so that 
        /// we can enforce stricter rules on which elements are allowed to become 
        /// selected.
        /// </summary>
        protected SelectionManager SelectionManager { get; private set; }

        /// <summary>
        /// Gets a value indicating which choice(es) might have been selected.
        /// </summary>
        public IEnumerable<T> SelectedValues
        {
            get
            {
                // Yields nothing unless multi-select is on, and the constructor turns it off, so
                // with the defaults this sequence is empty. Use SelectedChoice for the single
                // value.
                var multi = SelectionManager.AllowMultiSelect;
                if (multi)
                { 
                    var selectedchoices = Choices.Where(x => x.IsSelected);
                    foreach (var choice in selectedchoices)
                        yield return choice.SelectedValue;
                }
            }
        }

        /// <summary>
        /// Gets the choice that might have been selected.
        /// </summary>
        public T SelectedChoice
        {
            get
            {
                // Returns the first selected choice in insertion order, or default(T) when none is
                // selected, which a caller cannot tell apart from a selected default value.
                var selectedChoice = this.Choices.FirstOrDefault(x => x.IsSelected);
                return (selectedChoice == null) ? default(T) : selectedChoice.SelectedValue;
            }
        }

        #endregion

        #region - Methods -

        /// <summary>
        /// Method that can be used by implementors by the sub class to create 
        /// a new choice, add it to the set of possible choices and finally start 
        /// tracking it in the selection manager.
        /// </summary>
        /// <returns>The add choice.</returns>
        /// <param name="text">Text.</param>
        /// <param name="value">Value.</param>
        /// <param name="selectedIconName">Selected icon name.</param>
        /// <param name="unselectedIconName">Unselected icon name.</param>
        protected ToggleViewModel<T> CreateAndAddChoice(
            string text, 
            T value, 
            string selectedIconName = null, 
            string unselectedIconName = null,
            uint EnvironmentID = default(uint))
        {
            var choice = new ToggleViewModel<T>(
                text, 
                value, 
                selectedIconName, 
                unselectedIconName,
                EnvironmentID);
            // Added to the list before tracking, so the choice is already in Choices when the
            // manager reports a selection change.
            this.Choices.Add(choice);
            this.SelectionManager.Track(choice);
            return choice;
        }

        #region - Event Handlers -

        void SelectionManager_SelectionChanged(object sender, EventArgs e)
        {
            this.OnSelectionChanged();
        }

        #endregion

        #region - IDisposable -

        /// <summary>
        /// Explicitly disposes of the instance, or based on the call from the 
        /// finalizer.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c> disposing.</param>
        protected override void Dispose(bool disposing)
        {
            // The base class disposes first; the manager is released afterwards.
            base.Dispose(disposing);

            if (disposing)
            {
                // The null check lets Dispose be called more than once.
                if (this.SelectionManager != null)
                {
                    this.SelectionManager.SelectionChanged -= SelectionManager_SelectionChanged;
                    this.SelectionManager.Dispose();
                    this.SelectionManager = null;
                }
            }
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~BasePickerViewModel()
        {
            this.Dispose(false);
        }

        #endregion

        #endregion
    }
}
