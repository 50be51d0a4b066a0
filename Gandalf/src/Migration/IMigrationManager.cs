namespace Gandalf.Migration
{
    /// <summary>
    /// Tasks must be added before Execute, which checks each task's IsApplicable before running it.
    /// </summary>
    public interface IMigrationManager
    {
        /// <summary>
        /// Add a migration task to be evaluated and executed
        /// </summary>
        /// <param name="task">Task.</param>
        void AddTask(IMigrationTask task);

        /// <summary>
        /// Execute the migration process. Will evaluate all the migration tasks
        /// and then run them up to their setup specification
        /// </summary>
        void Execute();
    }
}
