/*
 * Adds to the base readiness check: the command waits while a program change is in progress
 * (extending the timeout) or while audio is streaming.
 */
using Model;

namespace Gandalf.Managers.AIAssistantManager
{
    public abstract class AIAssistantCommandEx : AIAssistantCommand
    {
        #region Fields

        private bool _audioWasStreaming = false;
        private bool _programWasChanging = false;

        #endregion Fields

        protected AIAssistantCommandEx(
            IHearingModel hearingModel) : base(hearingModel)
        {
        }

        protected override bool CanExecuteCommand()
        {
            if (base.CanExecuteCommand() == false)
            {
                return false;
            }

            if (OngoingProgramChange())
            {
                ExtendTimeout();

                _programWasChanging = true;

                return false;
            }

            if (IsStreamingAudio())
            {
                _audioWasStreaming = true;

                return false;
            }

            // Both flags are set once and never cleared, so this is true only if neither condition
            // was ever seen, or both were.
            return (_audioWasStreaming == _programWasChanging);
        }
    }
}
