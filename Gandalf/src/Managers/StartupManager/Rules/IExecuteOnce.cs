namespace Gandalf.Managers.StartupManager.Rules
{
    /// <summary>
    /// A rule that should only be executed once
    /// </summary>
    public interface IExecuteOnce
    {
        /// <summary>
        /// The setter is public, so the caller, not only the rule, can mark it executed.
        /// </summary>
        bool IsExecuted
        { get; set; }
    }
}
