using System;
using Model.Consent;

namespace Model
{
    /// <summary>
    /// Steps through consent checkboxes. SubmitStatusForCurrentStep records the user's choice for
    /// CurrentStep.
    /// </summary>
    public interface IConsentContext
    {
        ConsentInfo ConsentInfo { get; }
        IConsentState ConsentState { get; }
        ConsentCheckboxInfo CurrentStep { get; }
        ConsentCheckboxInfo PreviousStep { get; }
        event EventHandler<IConsentState> Change;
        IStateIterator Iterator { get; }
        void SubmitStatusForCurrentStep(ConsentStepState state);
    }
}
