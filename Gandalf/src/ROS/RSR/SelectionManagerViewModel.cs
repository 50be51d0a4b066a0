namespace Gandalf.ROS.RSR
{
    using Gandalf.Managers;
    using Gandalf.ROS.Common;
    using Gandalf.ViewModels.Common;
    using Gandalf.ViewModels.Common.Pages;

    /// <summary>
    /// Parent VM for new RSR questionnaire.
    /// </summary>
    public abstract class SelectionManagerViewModel : RsrPageViewModel
    {
        /// <summary>
        /// .ctor
        /// </summary>
        protected SelectionManagerViewModel()
        {
            // Starts in single-select mode; derived pages can change this through
            // AllowMultiSelect.
            this.SelectionManager = new SelectionManager(this, false);
        }

        /// <summary>
        /// Gets or sets a flag indicating whether multible options can be selected
        /// </summary>
        public bool AllowMultiSelect
        {
            get { return this.SelectionManager.AllowMultiSelect; }
            set { this.SelectionManager.AllowMultiSelect = value; }
        }

        /// <summary>
        /// Tracks the selectable elements of the page
        /// </summary>
        protected SelectionManager SelectionManager { get; private set; }

        /// <summary>
        /// Adds to the selection manager should the child be a choice element
        /// </summary>
        /// <param name="child">the child element</param>
        protected override void SetupElement(PageElementViewModel child)
        {
            // Non-choice elements become null after the "as" cast; Track and UnTrack are called
            // with that null too.
            base.SetupElement(child);

            // track all toggables in a selection manager
            this.SelectionManager.Track(child as ChoicePageElementViewModel);
        }

        /// <summary>
        /// Removes the child from the selection manager
        /// </summary>
        /// <param name="child">the child to stop tracking</param>
        /// <returns>the result of the base tear down</returns>
        protected override bool TearDownElement(PageElementViewModel child)
        {
            var result = base.TearDownElement(child);

            this.SelectionManager.UnTrack(child as ChoicePageElementViewModel);

            return result;
        }

        /// <summary>
        /// Disposes the selection manager
        /// </summary>
        /// <param name="disposing">indicating whether the class is in its destruction phase</param>
        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first, so base teardown can still reach the SelectionManager. It
            // is set to null afterwards, so a second Dispose is skipped.
            base.Dispose(disposing);

            if (disposing)
            {
                if (this.SelectionManager != null)
                {
                    this.SelectionManager.Dispose();
                    this.SelectionManager = null;
                }
            }
        }
    }
}
