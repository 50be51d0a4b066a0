/*
 * Event data that carries the hearing system HearingSystemManager reports as connected or
 * disconnected.
 */
using System;
using Model;

namespace Gandalf.Managers.HearingSystemManager
{
    public class HearingSystemEventArgs : EventArgs
    {
        public readonly IHearingSystem HearingSystem;

        public HearingSystemEventArgs(IHearingSystem hearingSystem)
        {
            HearingSystem = hearingSystem;
        }
    }
}
