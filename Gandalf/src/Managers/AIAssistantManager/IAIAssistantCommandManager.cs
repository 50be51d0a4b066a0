/*
 * Declares adding assistant commands, with helpers that build and add program-change or mute
 * commands and then return them.
 */
namespace Gandalf.Managers.AIAssistantManager
{
    public interface IAIAssistantCommandManager
    {
        void AddCommand(IAIAssistantCommand command);
        IAIAssistantCommand AddCommandChangeProgram(ushort programIndex, string programName, int? favoriteId);
        IAIAssistantCommand AddCommandMute(bool mute);
    }
}
