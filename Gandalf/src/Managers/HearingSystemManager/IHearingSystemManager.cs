using System;
using Model;

namespace Gandalf.Managers.HearingSystemManager
{
    public interface IHearingSystemManager
    {
        /// <summary>
        /// Gets or sets the timeout. For how long to wait for a connection before calling it a timeout
        /// </summary>
        /// <value>The timeout.</value>
        TimeSpan Timeout{ get; set; }

        /// <summary>
        /// Read after HearingSystemConnected or HearingSystemDisconnected to see whether one or
        /// both sides are connected.
        /// </summary>
        HearingSystemConnectedState ConnectedState { get; }
        event EventHandler<HearingSystemEventArgs> HearingSystemConnected;

        event EventHandler<HearingSystemEventArgs> HearingSystemDisconnected;
    }
}
