using System.Threading.Tasks;

namespace Gandalf.Managers.AIAssistantManager
{
    /// <summary>
    /// AIShortcut manager gets shortcuts for changing to a program
    /// or toggling the volume.
    /// </summary>
    public interface IAIShortcutManager
    {
        /// <summary>
        /// Asynchronous per program, so callers await the shortcut.
        /// </summary>
        Task<AIShortcut> GetShortcutForProgramInformation(ProgramInformation information);
    }
}
