namespace Gandalf.Classes
{
    /// <summary>
    /// Interface for navigation state manager.
    /// </summary>
    public interface INavigationStateManagerItem<T>
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        T Id
        { get; set; }
    }
}
