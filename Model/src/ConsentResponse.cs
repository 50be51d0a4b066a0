/*
 * Presents the outcome of a consent flow by reading from an IConsentContext each time a property
 * is queried, so the results follow any later change to the consent steps. Required steps decide
 * IsServicesGivenByUser. Optional steps decide IsAnalyticGivenByUser and the OptionalConsent
 * string. ConsentResult and HasRetriedErrorOnce are plain settable state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Model.Consent;

namespace Model
{
    public class ConsentResponse
    {
        private readonly IConsentContext _consentContext;

        public ConsentResponse(IConsentContext consentContext)
        {
            this._consentContext = consentContext;
        }

        public string ConsentId
        {
            get { return _consentContext.ConsentInfo.ConsentId; }
        }

        public bool IsServicesGivenByUser
        {
            // True only when every required step is Accepted; with no required steps, All returns
            // true.
            get { return _consentContext.Iterator.ConsentSteps.Where(cb => cb.Key.IsRequired).All(cb => cb.Value == ConsentStepState.Accepted); }
        }

        public bool IsAnalyticGivenByUser
        {
            get { return _consentContext.Iterator.ConsentSteps.Where(cb => !cb.Key.IsRequired).All(cb => cb.Value == ConsentStepState.Accepted); }
        }

        public IDictionary<ConsentCheckboxInfo, ConsentStepState> DetailedConsentAnswer
        {
            get { return _consentContext.Iterator.ConsentSteps; }
        }

        public ConsentResult ConsentResult { get; set; }

        /// <summary>
        /// This need to be moved in a more suitable place if we need more flexible User interface.
        /// </summary>
        public bool HasRetriedErrorOnce { get; set; }

        public string OptionalConsent
        {
            get { return OptionalConsentBuilder(); }
        }

        /// <summary>
        /// Builds "id=bool" pairs for the optional steps, in the dictionary's enumeration order.
        /// For example, optional id 7 Accepted and id 9 Declined give "7=True,9=False".
        /// </summary>
        private string OptionalConsentBuilder()
        {
            var consentStringBuilder = new StringBuilder();
            
            foreach (var consentStep in DetailedConsentAnswer)
            {
                if (consentStep.Key.IsRequired)
                {
                    //the order RFS request mandates only the optional consents
                    continue;
                }
                var stepAccepted = false;
                // Any state other than Accepted, not just Declined, leaves the value false.
                if (consentStep.Value == ConsentStepState.Accepted)
                {
                    stepAccepted = true;
                }
                else if (consentStep.Value == ConsentStepState.Declined)
                {
                    stepAccepted = false;
                }
                consentStringBuilder.Append(string.Format("{0}={1},", consentStep.Key.Id, stepAccepted));
            }
            // Drops the trailing comma; with no optional steps, the result is an empty string.
            if (consentStringBuilder.Length > 0)
                consentStringBuilder.Remove(consentStringBuilder.Length-1, 1);
            return consentStringBuilder.ToString();
        }
    }
}
