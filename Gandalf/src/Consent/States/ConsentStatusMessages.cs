/*
 * Extension methods that pick the localized title and message shown after a consent save, returned
 * as a title and message tuple. The completed text depends on which of the two consents the user
 * gave. The failed text depends on the result and on whether the caller is showing its first
 * error.
 */
using Model.Consent;
using Resources;
using System;

namespace Gandalf.Consent.States
{
    public static class ConsentStatusMessages
    {
        public static Tuple<string, string> CompletedTitleAndMessage(this Model.ConsentResponse response)
        {
            var title = Strings.ConsentPopupTitleThankYou;
            // The four branches cover every combination of the two flags, so the empty default is
            // never returned. For example, services given without analytics selects
            // ConsentPopupBodyConsentYesDataUsageNo.
            var message = string.Empty;

            if (response.IsServicesGivenByUser && response.IsAnalyticGivenByUser)
            {
                message = Strings.ConsentPopupBodyConsentYesDataUsageYes;
            }
            else if (!response.IsServicesGivenByUser && response.IsAnalyticGivenByUser)
            {
                message = Strings.ConsentPopupBodyConsentNoDataUsageYes;
            }
            else if (response.IsServicesGivenByUser && !response.IsAnalyticGivenByUser)
            {
                message = Strings.ConsentPopupBodyConsentYesDataUsageNo;
            }
            else if (!response.IsServicesGivenByUser && !response.IsAnalyticGivenByUser)
            {
                message = Strings.ConsentPopupBodyConsentNoDataUsageNo;
            }

            return new Tuple<string, string>(title, message);
        }

        public static Tuple<string, string> FailedTitleAndMessage(this ConsentResult result, bool isFirstError)
        {
            var title = Strings.ConsentPopupErrorTitle;
            var message = Strings.ConsentPopupErrorTitleGeneral1Body;

            // On the first error, only a missing network connection gets its own title and body.
            // Every other result uses the general error title with the first general body.
            if (isFirstError)
            {
                if (result == ConsentResult.NoNetworkConnection)
                {
                    title = Strings.ConsentOverviewCaptionErrorMsgNoConnection;
                    message = Strings.ConsentOverviewBodyErrorMsgNoConnection;
                }
                else if (result == ConsentResult.NoCloudAccess)
                {
                    title = Strings.ConsentPopupErrorTitle;
                    message = Strings.ConsentPopupErrorTitleGeneral1Body;
                }
                else
                {
                    title = Strings.ConsentPopupErrorTitle;
                    message = Strings.ConsentPopupErrorTitleGeneral1Body;
                }
            }
            else
            {
                // On later errors, no connection uses its second-time texts, and every other
                // result uses the second general body.
                if (result == ConsentResult.NoNetworkConnection)
                {
                    title = Strings.ConsentPopupErrorTitleNoConnection2;
                    message = Strings.ConsentPopupErrorTitleNoConnection2Body;
                }
                else if (result == ConsentResult.NoCloudAccess)
                {
                    title = Strings.ConsentPopupErrorTitle;
                    message = Strings.ConsentPopupErrorTitleGeneral2Body;
                }
                else
                {
                    title = Strings.ConsentPopupErrorTitle;
                    message = Strings.ConsentPopupErrorTitleGeneral2Body;
                }
            }

            return new Tuple<string, string>(title, message);
        }
    }
}
