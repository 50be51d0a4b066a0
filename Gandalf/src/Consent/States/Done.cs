/*
 * Consent state the context moves to after a successful save or after the error dialog closes; its
 * Exit does nothing.
 */
namespace Gandalf.Consent.States
{
    public class Done : ConsentState
    {
        public Done(ConsentContext consentContext) : base(consentContext)
        {
        }

        public override void Exit()
        {
        }
    }
}
