using System;
using System.Collections.Generic;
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

    /// <summary>
    /// Walks the consent steps of an IConsentContext in order.
    /// </summary>
    public interface IStateIterator
    {
        IDictionary<ConsentCheckboxInfo, ConsentStepState> ConsentSteps { get; }
        int TotalSteps { get; }
        ConsentCheckboxInfo PeakNextStep();
        bool MoveNext(ConsentStepState stepState);
    }

    /// <summary>
    /// A state of the consent flow.
    /// </summary>
    public interface IConsentState
    {
        void Enter();
        void StepState(ConsentStepState state);
        void Exit();
    }
}
