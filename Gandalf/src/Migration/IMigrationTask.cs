namespace Gandalf.Migration
{
    /// <summary>
    /// A single migration task that is run by the migration manager
    /// </summary>
    public interface IMigrationTask
    {
        /// <summary>
        /// Checks if the task should be executed
        /// </summary>
        bool IsApplicable();

        /// <summary>
        /// Executes the task
        /// </summary>
        void Execute();
    }
}
