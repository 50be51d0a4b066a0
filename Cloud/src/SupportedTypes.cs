using Model;

namespace Cloud
{
    /// <summary>
    /// NoAnswer is 0, so an unset value means the user has not answered.
    /// </summary>
    internal enum UserConsentType
    {
        /// <summary>
        /// No answer is given by the user.
        /// </summary>
        NoAnswer = 0,

        /// <summary>
        /// Explicit consent is given by the user.
        /// </summary>
        Given = 1,

        /// <summary>
        /// Explicit consent is not given by the user.
        /// </summary>
        Denied = 2,
    }

    /// <summary>
    /// Both is 3, equal to Left and Right combined as bit values.
    /// </summary>
    public enum Earside
    {
        Left = 1,
        Right = 2,
        Both = 3,
    }

    public enum DeviceType
    {
        Unknown = 0,

        Phone = 1,

        Tablet = 2
    }

    /// <summary>
    /// Undefined is -1, so the zero value is an actual package type.
    /// </summary>
    public enum RfxPackageInfoType
    {
        Undefined = -1,

        RFTDispenser = 0,

        RFTRestore = 1,

        RFTUpdate = 2,

        RFTSettings = 3
    }
    
    public enum RSRStatus
    {
        Undefined = 0,

        Closed = 1,

        Failed = 2,

        Sent = 3,

        // App-side states; values above the cloud's, which ToRSRStatus maps member by member.
        Active = 4,

        AutoClosed = 5,

        SendPending = 6,

        AutoReplySendPending = 7,
    }
    
    public enum RFXType
    {
        RFT = 1,
        
        RFU = 2,

        RSR = 3,
    }
    
    /// <summary>
    /// Values sit in the 300 range, while RFU statuses use the 500 range.
    /// </summary>
    public enum RFTStatus
    {
        Undefined = 0,

        SavedInCloud = 300,

        SentToApp = 301,

        DownloadedByApp = 302,

        AcceptedAndAppliedByApp = 303,

        DeletedByDispenser = 304,

        Failed = 305,

        RejectedByApp = 306,

        // App-side states, never reported to the cloud; kept clear of the cloud's values.
        RFTRollbackReady = 320,

        RFTRespondedByAudiologist = 321,

        FinalReport = 322,

        NotifiedWithoutFile = 323
    }

    /// <summary>
    /// Values sit in the 500 range, so they do not overlap RFT statuses.
    /// </summary>
    public enum RFUStatus
    {
        Undefined = 0,

        UploadedToCloud = 500,

        ApprovedToDownload = 501,

        NotifiedtoApp = 502,

        DownloadedByApp = 503,

        AcceptedbyApp = 504,

        Failed = 505,

        RejectedbyApp = 506,

        DeletedByAdmin = 507,

        FailedBootloader = 508,

        CertificateError = 509
    }
}
