using Common.Tracking;
using Gandalf.ViewModels.Common;
using Resources;

namespace Gandalf.ViewModels.Terms
{
    /// <summary>
    /// Shows the terms of use from the legal menu, to read only: accepting and declining happen in
    /// TermsViewModel.
    /// </summary>
    public class TermsReadViewModel : HtmlPageViewModel
    {
        public TermsReadViewModel()
            : base(Strings.MoreGeneralLegalSubmenuTermsOfUseText, StringsLegal.TermsAndConditionsBody, true, false)
        {
            NavigationTracker.Navigation("TermsOfUse");
        }
    }
}
