/*
 * Carries the navigation inputs for ConsentPageViewModel.Init; an empty FlowId means no flow has
 * started, and State defaults to Complete.
 */
using System;
using Model.Consent;

namespace Gandalf.Consent.ViewModels
{
    public class ConsentPageViewModelInitArguments
    {
        public Guid FlowId
        {
            get; set;
        }

        public string RfxId
        {
            get; set;
        }

        public int Item
        {
            get;set;
        }

        public ConsentState State {get;set;} = ConsentState.Complete;

    }
}
