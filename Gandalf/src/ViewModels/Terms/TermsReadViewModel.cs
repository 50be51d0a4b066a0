using Common.Tracking;
using Gandalf.Classes;
using Gandalf.ViewModels.Common;
using MvvmCross.Platform;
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

        /// <summary>The version token is filled as on the terms screen of the first start.</summary>
        protected override string GenerateHtmlContent(string html64)
        {
            var appInfo = Mvx.GetSingleton<IAppInfo>();
            return base.GenerateHtmlContent(html64).Replace("[--SWVERSION--]", string.Format("{0}, ©{1}", appInfo.AppVersion, BuildInfo.TimeStampUtc.Year));
        }
    }
}
