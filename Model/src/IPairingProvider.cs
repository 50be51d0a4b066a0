using System;
using Common;

namespace Model
{
    /// <summary>
    /// Tells which sides the phone is paired with. When the platform installs one, the connection
    /// manager is the FastConnectionManager.
    /// </summary>
    public interface IPairingProvider : IManager
    {
        PairingConfiguration Configuration { get; }
        event EventHandler OnPairingChanged;
    }
}
