/*
 * Internal interface with a single parameterless Close method.
 */
namespace Gandalf.ViewModels.EntryFlow
{
    interface Closable
    {
        void Close();
    }
}
