/*
 * Applies a queued microphone mute or unmute request through the volume manager, with the
 * direction fixed at construction and carried out when the command runs.
 */
using System;

using Gandalf.Managers.VolumeManager;

using Model;

namespace Gandalf.Managers.AIAssistantManager
{
    public class AIAssistantCommandMute : AIAssistantCommandEx
    {
        #region Fields

        private readonly IVolumeManager _volumeManager;
        /// <summary>
        /// True selects muting and false unmuting; the value cannot change after construction.
        /// </summary>
        private readonly bool _mute;

        #endregion Fields

        public AIAssistantCommandMute(
            IHearingModel hearingModel,
            IVolumeManager volumeManager,
            bool mute) : base(hearingModel)
        {
            _volumeManager = volumeManager ?? throw new ArgumentNullException(nameof(volumeManager));

            _mute = mute;
        }

        protected override bool DoExecuteCommand()
        {
            // Both sides are always set together.
            if (_mute)
            {
                _volumeManager.SetMicrophoneMute(VolumeSide.All, muted: true);
            }
            else
            {
                _volumeManager.SetMicrophoneUnmute(VolumeSide.All);
            }

            // True is returned whatever the volume manager did, so a run is never reported as
            // failed.
            return true;
        }
    }
}
