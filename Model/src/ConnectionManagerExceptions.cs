/*
 * Defines the exceptions used for hearing system discovery, platform property access, state checks
 * and the remote fine-tuning steps. Most of them carry only a message and an optional inner
 * exception. DiscoveryAbortedException also carries the abort reason, and its subclass adds the
 * product information of the instrument that caused the abort. PropertyNullException keeps the
 * device whose property was missing.
 */
using System;
using BLE;

namespace Model
{
    public class DiscoverNewHearingSystemException : Exception
    {
        public DiscoverNewHearingSystemException() : base()
        {
        }

        public DiscoverNewHearingSystemException(string message) : base(message)
        {
        }

        public DiscoverNewHearingSystemException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class TerminateDiscoveryException : Exception
    {
        public TerminateDiscoveryException() : base()
        {
        }

        public TerminateDiscoveryException(string message) : base(message)
        {
        }

        public TerminateDiscoveryException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Discovery stopped for the given reason.
    /// </summary>
    public class DiscoveryAbortedException : Exception
    {
        public DiscoveryAbortReason AbortReason { get; }

        /// <summary>
        /// The message is built from the enum name, so a Timeout reason gives "Discovery aborted:
        /// Timeout"; AbortReason holds the same value for code that catches the exception.
        /// </summary>
        public DiscoveryAbortedException(DiscoveryAbortReason abortReason) : base("Discovery aborted: " + abortReason)
        {
            AbortReason = abortReason;
        }
    }

    /// <summary>
    /// Discovery stopped because of the product information of the instrument described here.
    /// </summary>
    public class DiscoveryAbortedProductInformationException : DiscoveryAbortedException
    {
        public HearingInstrumentInfo HearingInstrumentInfo { get; }

        /// <summary>
        /// The reason goes to the base constructor, so the message and AbortReason come from
        /// abortReason while the instrument info is kept separately; nothing here forces the reason
        /// to be ProductInformation.
        /// </summary>
        public DiscoveryAbortedProductInformationException(DiscoveryAbortReason abortReason, HearingInstrumentInfo hearingInstrumentInfo) : base(abortReason)
        {
            HearingInstrumentInfo = hearingInstrumentInfo;
        }
    }

    /// <summary>
    /// The platform of the device has no such property.
    /// </summary>
    public class PropertyNullException : Exception
    {
        public IBLEDevice Device { get; }

        /// <summary>
        /// The null-conditional access lets a null device still build a message, which then ends
        /// right after "on "; Device is null in that case.
        /// </summary>
        public PropertyNullException(IBLEDevice device) : base("Property not available on " + device?.UUID)
        {
            Device = device;
        }
    }

    public class InvalidStateException : Exception
    {
        public InvalidStateException() : base()
        {
        }

        public InvalidStateException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The steps of applying a remote fine-tuning package: certificate, fitting block, reboot.
    /// </summary>
    public class RFTCertificateException : Exception
    {
        public RFTCertificateException(string message) : base(message)
        {
        }
    }

    public class RFTFittingBlockException : Exception
    {
        public RFTFittingBlockException(string message) : base(message)
        {
        }
    }

    public class RFTRebootHIException : Exception
    {
        public RFTRebootHIException(string message) : base(message)
        {
        }
    }
}
