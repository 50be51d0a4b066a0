using System;

namespace Model
{
    /// <summary>
    /// Standard exception constructors only. The type itself identifies the discovery failure.
    /// </summary>
    public class DiscoverNewHearingSystemException : Exception
    {
        public DiscoverNewHearingSystemException() : base()
        {
        }

        public DiscoverNewHearingSystemException(string message) : base(message)
        {
        }

        public DiscoverNewHearingSystemException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Standard exception constructors only, used to tell when discovery ends.
    /// </summary>
    public class TerminateDiscoveryException : Exception
    {
        public TerminateDiscoveryException() : base()
        {
        }

        public TerminateDiscoveryException(string message) : base(message)
        {
        }

        public TerminateDiscoveryException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
