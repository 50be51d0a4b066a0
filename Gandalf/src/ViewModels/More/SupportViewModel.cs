/*
 * Support page built from the shared HTML page base with its title and body text, logging a
 * navigation event on creation.
 */
using Common.Tracking;
using Gandalf.ViewModels.Common;
using Resources;

namespace Gandalf.ViewModels.More
{
    public class SupportViewModel : HtmlPageViewModel
	{
		public SupportViewModel ()
            : base(Strings.MoreGeneralSupportText, StringsLegal.SupportBody, true, false)
		{
			NavigationTracker.Navigation("Support");
		}
	}
}
