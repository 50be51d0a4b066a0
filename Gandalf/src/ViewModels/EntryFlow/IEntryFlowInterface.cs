/*
 * Contract with a boolean check for opening an app, plus open and download actions.
 */
namespace Gandalf.ViewModels.EntryFlow
{
    public interface IEntryFlowInterface
    {
        bool CanOpenApp();
        void OpenApp();
        void DownloadApp();
    }
}
