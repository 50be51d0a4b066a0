/*
 * Immutable data carrying the mute state the assistant asks for.
 */
using System;

namespace Gandalf.Managers.AIAssistantManager
{
    public class MutedEventArgs : EventArgs
    {
        public MutedEventArgs(
            bool muted)
        {
            Muted = muted;
        }

        public bool Muted { get; }
    }
}
