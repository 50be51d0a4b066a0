namespace Gandalf.Managers.AIAssistantManager
{
    /// <summary>
    /// The controller works from its constructor on, linking the assistant with the hearing model
    /// and the program manager; callers need no members.
    /// </summary>
    public interface IAIAssistantController
    {
    }
}
