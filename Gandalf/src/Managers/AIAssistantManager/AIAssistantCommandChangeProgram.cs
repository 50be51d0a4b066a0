/*
 * Once the base checks allow it, switches to the program the assistant asked for. It finds that
 * program among the program manager's available definitions and runs the user program-change
 * command with it.
 */
using System;
using System.Linq;

using Model;

namespace Gandalf.Managers.AIAssistantManager
{
    public class AIAssistantCommandChangeProgram : AIAssistantCommandEx
    {
        #region Fields

        private readonly IProgramManager _programManager;

        private readonly ushort _programIndex;
        private readonly string _programName;
        private readonly int? _favoriteId;

        #endregion Fields

        public AIAssistantCommandChangeProgram(
            IHearingModel hearingModel,
            IProgramManager programManager,
            ushort programIndex,
            string programName,
            int? favoriteId) : base(hearingModel)
        {
            _programManager = programManager ?? throw new ArgumentNullException(nameof(programManager));

            _programIndex = programIndex;
            _programName = programName;
            _favoriteId = favoriteId;
        }

        protected override bool DoExecuteCommand()
        {
            var availableProgramDefinitions = _programManager.AvailableProgramDefinitions;

            // Index and favorite id must both match; a null _favoriteId matches only a program
            // without a favorite, because Favorite?.Id is then null, while a value matches only
            // the favorite with that id.
            var programInformation =
                availableProgramDefinitions.FirstOrDefault(pi => pi.Index == _programIndex
                                                                 && (pi.Favorite?.Id == _favoriteId));

            if (programInformation == null)
            {
                // Unable to match the program to execute
                return false;
            }

            _programManager.UserActivityChangeProgramCommand.Execute(programInformation);

            return true;
        }
    }
}
