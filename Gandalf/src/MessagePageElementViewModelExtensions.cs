/*
 * Fluent helpers for MessagePageElementViewModel. Each replaces Message with the result of the
 * formatting call of the same name on it, passing along any weight, spacing or unit argument, and
 * returns the same view model instance. Because that instance itself is changed, calls chain, as
 * in msg.Bolded().CenterAligned(), and every holder of the instance sees the change.
 */
using Gandalf.Classes;
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf
{
    public static class MessagePageElementViewModelExtensions
    {
        public static MessagePageElementViewModel CenterAligned(this MessagePageElementViewModel msg)
        {
            msg.Message = msg.Message.CenterAligned();
            return msg;
        }

        public static MessagePageElementViewModel LeftAligned(this MessagePageElementViewModel msg)
        {
            msg.Message = msg.Message.LeftAligned();
            return msg;
        }
        public static MessagePageElementViewModel RightAligned (this MessagePageElementViewModel msg)
        {
            msg.Message = msg.Message.RightAligned();
            return msg;
        }

        public static MessagePageElementViewModel Bolded(this MessagePageElementViewModel msg)
        {
            msg.Message = msg.Message.Bolded();
            return msg;
        }

        public static MessagePageElementViewModel Weighted(this MessagePageElementViewModel msg, string weight)
        {
            msg.Message = msg.Message.Weighted(weight);
            return msg;
        }

        public static MessagePageElementViewModel Spaced(this MessagePageElementViewModel msg, float space, LineSpaceUnit unit)
        {
            msg.Message = msg.Message.Spaced(space, unit);
            return msg;
        }
    }
}
