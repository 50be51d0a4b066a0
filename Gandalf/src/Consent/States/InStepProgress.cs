/*
 * Active state while the user answers the checkboxes one at a time. An accepted step advances the
 * iterator, and once no step is left to peek, the context switches to Completed. A decline marks
 * every remaining step as declined, switches to Completed and submits Declined, so Completed
 * persists the response. Exit also moves to Completed.
 */
using Model;

namespace Gandalf.Consent.States
{
    public class InStepProgress : ConsentState
    {
        public InStepProgress(ConsentContext consentContext) : base(consentContext)
        {
            // Runs while ConsentContext is still being constructed, so it relies on the iterator
            // having been created first.
            _consentContext.Iterator.MoveNext(ConsentStepState.Pending);
        }

        public override void Exit()
        {
            _consentContext.ChangeState(_consentContext.Completed);
        }

        public override void StepState(ConsentStepState state)
        {
            if (state == ConsentStepState.Accepted)
            {
                _consentContext.Iterator.MoveNext(state);
                // Re-entering the same state calls Enter again and raises Change for the newly
                // current step.
                _consentContext.ChangeState(_consentContext.InStepProgress);
                if (IsLastStep())
                {
                    _consentContext.ChangeState(_consentContext.Completed);
                }
            }
            else if (state == ConsentStepState.Declined)
            {
                DeclineStep();
            }
        }
        
        private void DeclineStep()
        {
            Model.Consent.ConsentCheckboxInfo nextCheckboxBeforeMove;
            // The peek happens before each move. The iteration whose peek returns null still
            // performs its move, so the step that was last is marked declined as well.
            do
            {
                nextCheckboxBeforeMove = _consentContext.Iterator.PeakNextStep();
                _consentContext.Iterator.MoveNext(ConsentStepState.Declined);
                _consentContext.ChangeState(_consentContext.InStepProgress);
                
            } while (nextCheckboxBeforeMove != null);
            
            // After the loop the iterator reports no next step, so this normally hands over to
            // Completed and submits Declined, which triggers the save.
            if (IsLastStep())
            {
                _consentContext.ChangeState(_consentContext.Completed);
                _consentContext.SubmitStatusForCurrentStep(ConsentStepState.Declined);
            }
        }
        private bool IsLastStep()
        {
            return _consentContext.Iterator.PeakNextStep() == null;
        }
    }
}
