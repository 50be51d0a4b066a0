/*
 * Walks the consent checkboxes one step at a time and tracks each one's state in a dictionary
 * keyed by the checkbox info. Steps are numbered in the order given. MoveNext records the current
 * step's state, makes the first still-pending dictionary entry current on the context, and returns
 * false once none is pending. ResetConsentState sets every step back to pending and moves to the
 * first one again.
 */
using Model.Consent;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gandalf.Consent.States
{
    public class StateIterator : Model.IStateIterator
    {
        private readonly ConsentContext _consentContext;
        private readonly Dictionary<Model.Consent.ConsentCheckboxInfo, Model.ConsentStepState> _consentSteps;

        public StateIterator(ConsentContext consentContext)
        {
            _consentContext = consentContext;
            _consentSteps = CreateConsentStepsDictionary(_consentContext.ConsentInfo.Checkboxes);
        }

        public ConsentCheckboxInfo PeakNextStep()
        {
            var nextStep = _consentSteps
                .FirstOrDefault(kpv => kpv.Value == Model.ConsentStepState.Pending && kpv.Key.Id != _consentContext.CurrentStep.Id).Key;
        
            return nextStep;
        }

        public bool MoveNext(Model.ConsentStepState stepState)
        {
            // When no step is current yet, nothing is recorded and the first pending step simply
            // becomes current.
            if (_consentContext.CurrentStep != null)
            {
                SetStepState(stepState);
            }

            ConsentCheckboxInfo nextStep = _consentSteps
                .FirstOrDefault(kpv => kpv.Value == Model.ConsentStepState.Pending).Key;

            if (nextStep != null)
            {
                _consentContext.SetCurrentStep(nextStep);
            }

            // For example, with three steps, accepting step 0 makes step 1 current and returns
            // true. Once all three are recorded, none is pending, so it returns false and the last
            // step stays current.
            return nextStep != null;
        }

        public void SetStepState(Model.ConsentStepState stepState)
        {
            _consentSteps[_consentContext.CurrentStep] = stepState;
            _consentContext.CurrentStep.StepState = stepState;

            // Only Accepted checks the box; any other state leaves it unchecked.
            _consentContext.CurrentStep.IsChecked = stepState == Model.ConsentStepState.Accepted;
        }

        public void ResetConsentState()
        {
            foreach(ConsentCheckboxInfo key in _consentSteps.Keys.ToList())
            {
                _consentSteps[key] = Model.ConsentStepState.Pending;
            }
            // Passing Pending records the current step as pending again, which the loop has
            // already done, and then selects the first pending step.
            MoveNext(Model.ConsentStepState.Pending);
        }

        public int TotalSteps => _consentContext.ConsentInfo.Checkboxes.Count();

        public IDictionary<ConsentCheckboxInfo, Model.ConsentStepState> ConsentSteps => _consentSteps;

        private Dictionary<ConsentCheckboxInfo, Model.ConsentStepState> CreateConsentStepsDictionary(IEnumerable<ConsentCheckboxInfo> checkboxes)
        {
            var consentSteps = new Dictionary<ConsentCheckboxInfo, Model.ConsentStepState>();

            int index = 0;
            foreach (ConsentCheckboxInfo checkboxeInfo in checkboxes)
            {
                checkboxeInfo.StepIndex = index;
                index++;
                consentSteps.Add(checkboxeInfo, Model.ConsentStepState.Pending);
            }

            return consentSteps;
        }
    }
}
