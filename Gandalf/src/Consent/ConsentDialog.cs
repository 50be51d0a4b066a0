using System;
using Newtonsoft.Json;

namespace Gandalf.Consent
{
    /// <summary>
    /// Enumerator containg the type of presentations, for a consent presentation
    /// </summary>
    public enum ConsentPresentationType
    {
        /// <summary>
        /// Default is 0, the value of an unset field, distinct from Dialog and ViewModel.
        /// </summary>
        Default = 0,
        /// <summary>
        /// Open as a dialog
        /// </summary>
        Dialog = 1,
        /// <summary>
        /// Open as a VM
        /// </summary>
        ViewModel = 2
    }

    /// <summary>
    /// Interface to handle grace period
    /// </summary>
    public interface IConsentGracePeriodHandler
    {
        ConsentPresentationType PresentationType { get; }
        /// <summary>
        /// The current time is passed in, so expiry can be checked against any clock.
        /// </summary>
        bool HasExpired(DateTime currentTime);
    }
}
