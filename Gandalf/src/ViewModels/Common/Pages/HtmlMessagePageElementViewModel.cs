/*
 * A page element that shows a styled message label on a background colour, together with the
 * consent view model it belongs to. The static factory fills all three properties.
 */
using System;
using Gandalf.Consent.ViewModels;
using Gandalf.ROS.Common;

namespace Gandalf.ViewModels.Common.Pages
{

    public class HtmlMessagePageElementViewModel : PageElementViewModel
    {


        /// <summary>
        /// The label and the background colour both come from RosStylingHelper, so every message
        /// built here shares the same look. The text is passed straight to the label factory
        /// without any change.
        /// </summary>
        public static HtmlMessagePageElementViewModel CreateDefaultWithText(
           BaseConsentViewModel baseConsentViewModel,
           String text)
        {
            return new HtmlMessagePageElementViewModel()
            {
                BaseConsentViewModel = baseConsentViewModel,
                Message = RosStylingHelper.CreateMessageLabel(text),
                BackgroundColor = RosStylingHelper.MessageBackgroundColor

            };
        }

        public LabelViewModel Message { get; set; }
        public PelnoDor BackgroundColor { get; set; }
        public BaseConsentViewModel BaseConsentViewModel { get; set; }
    }
}
