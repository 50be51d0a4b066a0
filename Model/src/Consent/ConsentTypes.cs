namespace Model.Consent
{
    /// <summary>
    /// The outcome of a consent flow or of handing a consent to the cloud.
    /// </summary>
    public enum ConsentResult
    {
        NotSet,
        GotConsentNo,
        ConsentedExistingAsConsentGiven,
        ConsentedExistingAsConsentNotGiven,
        ConsentedExistingToHearingCareProfessional,
        ConsentedMissingAsConsentGiven,
        ConsentedMissingAsConsentNotGiven,
        RenewedAsConsentGiven,
        ConsentedRenewingAsConsentGiven,
        ExpirationReapproveServices,
        ExpirationDeclineServices,
        WithoutRegistrationApproveServices,
        WithoutRegistrationDeclineServices,
        ConsentedToPrivacyPolicyNewVersion,
        Accept,
        AcceptAnalyticsOff,
        AcceptedNewVersionAvailable,
        AcceptedAndNewVersionAvailable,
        AcceptedNewVersionAvailableNoAction,
        Revoke,
        NotApplicable,
        DisplayRedirectToConsentText,
        DevicePairedBeforePublishedNewConsentTextBeforeOptInWasPresented,
        RestartRegistration,
        RestartRegistrationWithVersionChange,
        SucessNewVersion,
        SuccessUpdate,
        FailureTimeout,
        Error,
        ConnectionError,
        NoNetworkConnection,
        NoCloudAccess,
        ServiceError,
        Success,
        NotAccepted,
        Undefined,

        // Other names the code gives the results above.
        Unknown = NotSet,
        Declined = GotConsentNo,
        NoCommunication = ConnectionError,
        CloudAccessError = ConnectionError,
        Failure = Error,
        ConsentFailure = Error,
        ClientError = Error
    }

    /// <summary>
    /// Why consent is asked for; picks the handler of the flow.
    /// </summary>
    public enum ConsentState
    {
        NotSet,
        Complete,
        Change,
        Mandatory,
        ReAsk,
        Failure,
        Logoff,
        LocalAdhoc,
        NewVersion,
        VersionChange,
        Renewal,
        Renewing,
        ConsentRenewalNeeded,
        ConsentUpdateNeeded,
        Expired,
        OutDatedOrNoConsent,
        ConsentedExistingAsConsentNotGiven,
        RenewedAsConsentNotGiven
    }

    /// <summary>
    /// Where a consent was given.
    /// </summary>
    public enum ConsentOrigin
    {
        App,
        New,
        HIC,
        ImportedFittingResult,
        FittedHearingInstrument
    }
}
