/*
 * Declares a program-change event and asynchronous registration of one changed program or of the
 * updated program list, each completing with a bool.
 */
using System;
using System.Collections.Generic;

namespace Gandalf.Managers.AIAssistantManager
{
    public interface IAIAssistantManagerPrograms
    {
        event EventHandler<ChangeProgramEventArgs> ChangeProgram;
        System.Threading.Tasks.Task<bool> RegisterProgramChanged(ProgramInformation programInformation);
        System.Threading.Tasks.Task<bool> RegisterProgramsUpdated(IList<ProgramInformation> programInformations);
    }
}
