namespace BLE.Remote
{
    public enum ManagerState
    {
        DISCONNECTED,
        CONNECTED
    }

    public delegate void BLEManagerData(string command, byte[] data);

    public delegate void ManagerStateChanged(ManagerState state);

    /// <summary>
    /// The request/response link to the other side of a remote BLE session: named commands with a
    /// byte payload in both directions.
    /// </summary>
    public interface IBLEProxyConnection
    {
        ManagerState State { get; }
        event BLEManagerData OnData;
        event ManagerStateChanged OnManagerStateChanged;
        void SendCommand(string command, byte[] data);
    }
}
