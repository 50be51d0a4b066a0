/*
 * Five connection statuses with implicit values 0 to 4; NotAvailable is 0 and the default.
 */
namespace Gandalf.ViewModels.EntryFlow.Elements
{
    public enum ConnectionStatus
    {
        NotAvailable,
        Connecting,
        ConnectionSucceeded,
        ConnectionProgress,
        ConnectionFailed
    }
}
