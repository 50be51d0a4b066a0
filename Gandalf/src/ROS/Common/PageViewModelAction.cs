namespace Gandalf.ROS.Common
{
    /// <summary>
    /// Lists the various types of actions performed on the page
    /// </summary>
    public enum PageViewModelAction
    {
        /// <summary>
        /// Default value of the enum, so an unset action reads as Undefined and matches no handled
        /// case.
        /// </summary>
        Undefined,
        /// <summary>
        /// Indicates that the page apply action should be performed
        /// </summary>
        Apply,
        /// <summary>
        /// Indicates that the page roll back action should be performed
        /// </summary>
        RollBack,
        /// <summary>
        /// Indicates only a channel should be rolled back
        /// </summary>
        RollBackDispenser,
    }
}
