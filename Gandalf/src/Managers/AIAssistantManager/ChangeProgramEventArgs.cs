/*
 * Immutable data for an assistant request to switch program; a null FavoriteId selects a program
 * without a favorite when the command matches it.
 */
using System;

namespace Gandalf.Managers.AIAssistantManager
{
    public class ChangeProgramEventArgs : EventArgs
    {
        public ChangeProgramEventArgs(
            ushort programIndex,
            string programName,
            int? favoriteId)
        {
            ProgramIndex = programIndex;
            ProgramName = programName;
            FavoriteId = favoriteId;
        }

        public ushort ProgramIndex { get; }

        public string ProgramName { get; }

        public int? FavoriteId { get; }
    }
}
