/*
 * Declares a mute event and asynchronous registration of a hearing system becoming muted or
 * unmuted, each completing with a bool.
 */
using System;
using System.Threading.Tasks;
using Common;
using MvvmCross.Platform;

namespace Gandalf.Managers.AIAssistantManager
{
    public interface IAIAssistantManagerVolume
    {
        event EventHandler<MutedEventArgs> Muted;
        Task<bool> RegisterHearingSystemMuted(Model.IHearingSystem hearingSystem);
        Task<bool> RegisterHearingSystemUnmuted(Model.IHearingSystem hearingSystem);
    }
}
