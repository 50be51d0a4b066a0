/*
 * Declares asynchronous presentation of an exception, or of a titled message with a level.
 */
using System;
using System.Threading.Tasks;
using Common.ErrorHandling;

namespace Gandalf
{
    public interface IMessagePresentingViewModel
    {
        Task PresentErrorAsync(Exception ex);
        Task PresentMessageAsync(MessageLevel level, string title, string message);
    }
}
