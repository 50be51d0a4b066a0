/*
 * Privacy policy page made wholly from the shared HTML page base with its title and legal body,
 * logging a navigation event when created.
 */
using Common.Tracking;
using Gandalf.ViewModels.Common;
using Resources;

namespace Gandalf.ViewModels.More
{
	public class PrivacyPolicyViewModel : HtmlPageViewModel
	{
		public PrivacyPolicyViewModel ()
            : base(Strings.MoreGeneralLegalSubmenuPrivacyPolicyText, StringsLegal.PrivacyBody, true, false)
		{
			NavigationTracker.Navigation("PrivacyPolicy");
		}
	}
}
