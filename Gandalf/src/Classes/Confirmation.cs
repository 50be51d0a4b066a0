/*
 * Pairs a fixed message with a settable Confirmed flag that starts false.
 */
namespace Gandalf.Classes
{
    public class Confirmation
    {
        public string Message { get; private set; }

        public bool Confirmed { get; set; }

        public Confirmation(string message)
        {
            Message = message;
        }
    }
}
