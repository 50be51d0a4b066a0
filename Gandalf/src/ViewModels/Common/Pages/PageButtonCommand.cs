namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Base class for defining a command called
    /// </summary>
    public abstract class PageButtonCommand : AbstractCommand<PageViewModelBase>
    {
        /// <summary>
        /// This is an alias for the base Model, typed as the page.
        /// </summary>
        public PageViewModelBase ViewModel { get { return this.Model; } }
    }
}
