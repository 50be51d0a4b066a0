using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gandalf.Managers.AIAssistantManager;
using Model;

namespace Gandalf.Droid
{
    /// <summary>
    /// The phone's assistant: supported, and authorised when the app asks. It knows the programs the
    /// app last registered; a program asked for by name, or a mute, reaches the app as ChangeProgram
    /// or Muted.
    /// </summary>
    public class DroidAIAssistantManager : AIAssistantManager, IAIAssistantManagerPrograms, IAIAssistantManagerVolume
    {
        private IList<ProgramInformation> programs = new List<ProgramInformation>();

        public event EventHandler<ChangeProgramEventArgs> ChangeProgram;
        public event EventHandler<MutedEventArgs> Muted;

        public override bool IsSupported => true;

        public override Task<bool> RequestAuthorization() => Task.FromResult(true);

        public Task<bool> RegisterProgramChanged(ProgramInformation programInformation) => Task.FromResult(true);

        public Task<bool> RegisterProgramsUpdated(IList<ProgramInformation> programInformations)
        {
            programs = programInformations;
            return Task.FromResult(true);
        }

        public Task<bool> RegisterHearingSystemMuted(IHearingSystem hearingSystem) => Task.FromResult(true);

        public Task<bool> RegisterHearingSystemUnmuted(IHearingSystem hearingSystem) => Task.FromResult(true);

        /// <summary>The user asks the assistant for a program by its name; false when the app registered none of that name.</summary>
        public bool AskProgram(string name)
        {
            var program = programs.FirstOrDefault(p => p.NameHi == name);
            if (program == null)
                return false;
            ChangeProgram?.Invoke(this, new ChangeProgramEventArgs(program.Index, program.NameHi, program.Favorite?.Id));
            return true;
        }

        /// <summary>The user asks the assistant to mute or unmute the hearing aids.</summary>
        public void AskMute(bool muted)
        {
            Muted?.Invoke(this, new MutedEventArgs(muted));
        }
    }
}
