using System;

namespace Model
{
    /// <summary>
    /// Carries both the outgoing and the incoming system so handlers can compare them. Both are
    /// fixed by the constructor.
    /// </summary>
    public class HearingSystemChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The system that is no longer the Current Hearing System.
        /// Will be null, if this is the first initialization of the framework.
        /// </summary>
        public IHearingSystem OldSystem { get; private set; }

        /// <summary>
        /// The system that is now the Current Hearing System.
        /// </summary>
        public IHearingSystem NewSystem { get; private set; }

        public HearingSystemChangedEventArgs(IHearingSystem oldSystem, IHearingSystem newSystem)
        {
            OldSystem = oldSystem;
            NewSystem = newSystem;
        }
    }
}
