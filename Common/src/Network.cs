using System;

namespace Common
{
    /// <summary>
    /// Tells whether the phone can reach the network, and when that changes.
    /// </summary>
    public interface INetworkMonitor
    {
        bool IsNetworkAvailable { get; }
        event EventHandler StatusChanged;
    }

    public class NoNetworkException : Exception
    {
        public NoNetworkException() : base("No network available")
        {
        }
    }
}
