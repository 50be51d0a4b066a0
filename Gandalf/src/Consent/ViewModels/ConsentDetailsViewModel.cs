/*
 * Builds the details page for one consent entry. Item 0 shows the consent's main HTML body. Any
 * other item shows the bold title and HTML content of checkbox GoToItem - 1. If the manager has no
 * consent context yet, the consent is fetched first and a context is stored on the manager. A
 * network failure shows a no-cloud message and any other exception a service-down message, either
 * one replacing the page content.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf.Consent.ViewModels
{
    public class ConsentDetailsViewModel : BaseConsentViewModel
    {
		private int goToItem;
		public ConsentDetailsViewModel()
        {
        }

        protected async override Task<PageElementViewModel[]> CreateItemsAsync()
        {
			var elements = new List<PageElementViewModel>();
			string space = "<br/><br/>";
			try
			{

				// The context is shared through the manager, so a context that already exists is
				// reused without fetching again.
				if (BaseConsentViewModel._consentManager.ConsentContextInstance == null)
				{
					Model.Consent.ConsentInfo _consentInfo = await _consentManager.GetUserConsentAsync();
					_consentManager.ConsentContextInstance = new Gandalf.Consent.States.ConsentContext(_consentInfo);
				}
				
				// GoToItem 2 selects Checkboxes[1]. A value past the end of the list makes
				// ElementAt throw, which lands in the general error message below.
				var finalHtmlString = GoToItem == 0 ? _consentManager.ConsentContextInstance.ConsentInfo.BodyHtml :
					string.Format("<strong>{0}</strong>{1}", 
					             _consentManager.ConsentContextInstance.ConsentInfo.Checkboxes.ElementAt(GoToItem - 1).Title, 
					              space + _consentManager.ConsentContextInstance.ConsentInfo.Checkboxes.ElementAt(GoToItem - 1).ContentHtml);

				elements.Add(HtmlMessagePageElementViewModel.CreateDefaultWithText(this, finalHtmlString));

			}
			catch (System.Net.WebException)
			{
				elements.Clear();
				elements.Add(MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.ConsentOverviewCaptionErrorMsgNoCloud));
			}
			catch (System.Exception)
			{
				elements.Clear();
				elements.Add(MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.ConsentPopupBodyErrorMsgServiceDown1));
			}

			var result = elements.ToArray();
			return await Task.FromResult(result);
        }

		public override void Init(ConsentPageViewModelInitArguments args)
		{
			base.Init(args);
			Header.AddBackButton(this);
			Footer.ShowView = false;
			// Chooses which entry the next CreateItemsAsync call renders; SetProperty also raises
			// the property change.
			GoToItem = args.Item;
		}

		protected override void OnInitComplete()
		{
			base.OnInitComplete();
		}
		public int GoToItem
        {
			get => goToItem; set => SetProperty(ref goToItem, value);
        }

    }
}
