using System.Threading.Tasks;

namespace Model.Consent
{
    /// <summary>
    /// Asks the user for consent, keeps the answer with the cloud and reports the outcome.
    /// </summary>
    public interface IConsentManager
    {
        IConsentContext ConsentContextInstance { get; set; }
        Task<ConsentInfo> GetLatestConsentAsync();
        Task<ConsentInfo> GetUserConsentAsync();
        Task<ConsentInfo> GetUserConsentStatusAsync();
        Task GiveConsentAsync(ConsentResponse result);
        Task<ConsentResult> RequestConsentAsync(ConsentState state);
        Task<ConsentResult> PersistUserConsent(ConsentResponse context);
        void AbortConsentFlow();
        void UpdateNotificationsCount(ConsentResult result);
    }

    /// <summary>
    /// Runs the consent flow for the consent states it is registered for.
    /// </summary>
    public interface IConsentHandler
    {
        Task<ConsentResult> HandleConsentNeededAsync(IConsentManager mgr, ConsentState state);
        Task<ConsentResult> UserConsentRegistered(IConsentManager mgr, ConsentResponse response);
        void AbortConsentFlow(IConsentManager mgr);
    }
}
