/*
 * Presents the manufacturer legal page through the shared HTML page base and logs a navigation
 * event when constructed. After the base builds the page, two placeholder tokens in it are
 * replaced. One gets the "GTIN" string from a singleton ResourceManager, and the other gets the
 * app version and build year.
 */
using System.Resources;
using Common;
using Common.Tracking;
using Gandalf.Classes;
using Gandalf.ViewModels.Common;
using MvvmCross.Platform;
using Resources;

namespace Gandalf.ViewModels.More
{
	public class ManufacturerViewModel : HtmlPageViewModel
	{
		private readonly string placeholder1 = "[--UDIGTIN--]";
		private readonly string placeholder2 = "[--SWVERSION--]";
		public ManufacturerViewModel ()
            : base(Strings.ManufacturerHeaderTitle, StringsLegal.ManufacturerBody, true, false)
		{
			NavigationTracker.Navigation("Manufacturer");
		}

		protected override string GenerateHtmlContent(string html64)
		{
			string returnValue = base.GenerateHtmlContent(html64);
			var manager = Singleton.GetSingleton<ResourceManager>();
            IAppInfo appInfo = Mvx.GetSingleton<IAppInfo>();
            // Produces the app version, a comma, then © and the year of the UTC build timestamp.
            string swVersion = $"{appInfo.AppVersion}, ©{BuildInfo.TimeStampUtc.Year}";
			returnValue = returnValue.Replace(placeholder1, manager.GetString("GTIN"))
				.Replace(placeholder2, swVersion);
			return returnValue;
		}
	}
}
