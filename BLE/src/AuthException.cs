using System;

namespace BLE
{
    /// <summary>
    /// Exception indicating that authentication failed
    /// </summary>
    public class AuthException : BLEDeviceException
    {
        /// <summary>
        /// Auth not supported
        /// </summary>
        public const byte FAIL_AUTH_NOT_SUPPORTED = 1;
        /// <summary>
        /// HI has timed out while waiting for App to provide a token
        /// </summary>
        public const byte FAIL_AUTH_TIMEOUT = 2;
        /// <summary>
        /// HI is blocking token generation due to e.g. maximum unsuccessful token attempts
        /// </summary>
        public const byte FAIL_AUTH_BLOCKED = 3;
        /// <summary>
        /// HI cannot validate any of the certificate types in the request
        /// </summary>
        public const byte FAIL_CERTIFICATE_TYPE_NOT_SUPPORTED = 4;
        /// <summary>
        /// A Auth/Deauth message specifies something that HI does not support
        /// </summary>
        public const byte FAIL_TYPE_INDEX_NOT_SUPPORTED = 5;
        /// <summary>
        /// A message had a length field indicating a not acceptable length
        /// </summary>
        public const byte FAIL_INPUT_LENGTH_NOT_ACCEPTED = 6;
        /// <summary>
        /// A message failed to be verified
        /// </summary>
        public const byte FAIL_SIGNATURE_VERIFICATION = 7;
        /// <summary>
        /// A message has the wrong encrypted length for HI to handle
        /// </summary>
        public const byte FAIL_ENCRYPTION_LENGTH = 8;
        /// <summary>
        /// Server did not support plaintext parameters
        /// </summary>
        public const byte FAIL_PLAINTEXT_PARAMETERS = 9;
        /// <summary>
        /// Second auth message has been sent without new token
        /// </summary>
        public const byte FAIL_TOKEN_NEEDED = 10;
        /// <summary>
        /// Decryption failure for request message
        /// </summary>
        public const byte FAIL_DECRYPT_ERROR = 11;
        /// <summary>
        /// Server did not accept token
        /// </summary>
        public const byte FAIL_TOKEN_NOT_ACCEPTED = 12;
        /// <summary>
        /// Server rejected credentials
        /// </summary>
        public const byte FAIL_CREDENTIALS_REJECTED = 13;
        /// <summary>
        /// App has not been authenticated with a certificate type that accepts the connection type
        /// </summary>
        public const byte FAIL_CONNECTION_TYPE_NOT_ACCEPTED = 14;
        /// <summary>
        /// Password authentication is not supported
        /// </summary>
        public const byte FAIL_TYPE_NOT_SUPPORTED = 15;
        /// <summary>
        /// HI index is not supported, e.g. when SAS is setting password for CIC device
        /// </summary>
        public const byte FAIL_INDEX_NOT_SUPPORTED = 16;
        /// <summary>
        /// Indicates that the requested HI is not supported
        /// </summary>
        public const byte FAIL_APP_AUTH_METHOD_NOT_SUPPORTED = 17;
        /// <summary>
        /// APP Auth passcode was not accepted (HI will turn LED red 3 times and wait 30 second before accepting new authentication)
        /// </summary>
        public const byte FAIL_APP_AUTH_PASSCODE_NOT_ACCEPTED = 18;
        /// <summary>
        /// App has not been authenticated with a certificate type that accepts this connection type
        /// </summary>
        public const byte FAIL_AUTH_NOT_ACCEPTED = 19;
        /// <summary>
        /// A requested shared index is not valid
        /// </summary>
        public const byte FAIL_SHARED_INDEX_NOT_SUPPORTED = 20;
        /// <summary>
        /// Request only valid before something
        /// </summary>
        public const byte FAIL_HI_WAITS_FOR_REBOOT = 21;
        /// <summary>
        /// Authentication has been interupted e.g. by another device
        /// </summary>
        public const byte FAIL_AUTH_INTERRUPTED = 22;
        /// <summary>
        /// App has not been authenticated with a certificate type that accepts this type and index
        /// </summary>
        public const byte FAIL_TYPE_AND_CERTIFICATE_NOT_ACCEPTED = 23;
        /// <summary>
        /// Keys not generatd yet
        /// </summary>
        public const byte FAIL_HI_NOT_READY_YET = 24;
        /// <summary>
        /// Keys generation not finished yet
        /// </summary>
        public const byte FAIL_HI_NOT_FINISHED_YET = 25;

        /// <summary>
        /// No Trusted Bond
        /// </summary>
        public const byte FAIL_NO_TRUSTED_BOND = 255;
        /// <summary>
        /// Wrong Trusted Bond Method
        /// </summary>
        public const byte FAIL_WRONG_TRUSTED_BOND_METHOD = 254;
        /// <summary>
        /// TrustedBond Error
        /// </summary>
        public const byte FAIL_CANNOT_CREATE_TRUSTED_BOND = 253;
        /// <summary>
        /// Trusted Bond User timeout
        /// </summary>
        public const byte FAIL_TRUSTED_BOND_TIMEOUT = 252;
        /// <summary>
        /// Error code indicating why the device rejected the pairing. The error code could have the following values or a manufacturer specific value.
        /// </summary>
        public byte ErrorCode { get; private set; }

        /// <summary>
        /// Creates an instance of AuthException
        /// </summary>
        /// <param name="device">The BLE device the authentication failed with</param>
        /// <param name="errorCode">Error code indicating why the authentication failed</param>
        public AuthException(IBLEDevice device, byte errorCode) : base(device)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Maps a device status byte to a typed exception. Zero means success and returns normally;
        /// unknown codes throw the base AuthException with the code kept.
        /// </summary>
        internal static void ThrowAuthExceptionOnCode(IBLEDevice device, byte code)
        {
            switch (code)
            {
                case 0:
                    break;
                // Code 1 throws AuthNotAccepted, the same type as code 19; callers need ErrorCode
                // to tell them apart.
                case AuthException.FAIL_AUTH_NOT_SUPPORTED:
                    throw new AuthNotAccepted(device, code);
                case AuthException.FAIL_AUTH_TIMEOUT:
                    throw new AuthTimeOut(device, code);
                case AuthException.FAIL_AUTH_BLOCKED:
                    throw new AuthBlocked(device, code);
                case AuthException.FAIL_CERTIFICATE_TYPE_NOT_SUPPORTED:
                    throw new CertificateTypeNotSupported(device, code);
                case AuthException.FAIL_TYPE_INDEX_NOT_SUPPORTED:
                    throw new TypeIndexNotSupported(device, code);
                case AuthException.FAIL_INPUT_LENGTH_NOT_ACCEPTED:
                    throw new InputLengthNotSupported(device, code);
                case AuthException.FAIL_SIGNATURE_VERIFICATION:
                    throw new SignatureVerification(device, code);
                case AuthException.FAIL_ENCRYPTION_LENGTH:
                    throw new EncryptedLength(device, code);
                case AuthException.FAIL_PLAINTEXT_PARAMETERS:
                    throw new PlainTextParameters(device, code);
                case AuthException.FAIL_TOKEN_NEEDED:
                    throw new TokenNeeded(device, code);
                case AuthException.FAIL_DECRYPT_ERROR:
                    throw new DecryptError(device, code);
                case AuthException.FAIL_TOKEN_NOT_ACCEPTED:
                    throw new TokenNotAccepted(device, code);
                case AuthException.FAIL_CREDENTIALS_REJECTED:
                    throw new CredentialsRejected(device, code);
                case AuthException.FAIL_CONNECTION_TYPE_NOT_ACCEPTED:
                    throw new ConnectionTypeNotAccepted(device, code);
                case AuthException.FAIL_TYPE_NOT_SUPPORTED:
                    throw new TypeNotSupported(device, code);
                case AuthException.FAIL_INDEX_NOT_SUPPORTED:
                    throw new IndexNotSupported(device, code);
                case AuthException.FAIL_APP_AUTH_METHOD_NOT_SUPPORTED:
                    throw new AppAuthMethodNotSupported(device, code);
                case AuthException.FAIL_APP_AUTH_PASSCODE_NOT_ACCEPTED:
                    throw new AppAuthPasscodeNotAccepted(device, code);
                case AuthException.FAIL_AUTH_NOT_ACCEPTED:
                    throw new AuthNotAccepted(device, code);
                case AuthException.FAIL_SHARED_INDEX_NOT_SUPPORTED:
                    throw new SharedIndexNotSupported(device, code);
                case AuthException.FAIL_HI_WAITS_FOR_REBOOT:
                    throw new HIWaitsForReboot(device, code);
                case AuthException.FAIL_AUTH_INTERRUPTED:
                    throw new AuthInterrupted(device, code);
                case AuthException.FAIL_TYPE_AND_CERTIFICATE_NOT_ACCEPTED:
                    throw new TypeAndCertificateNotAccepted(device, code);
                case AuthException.FAIL_HI_NOT_READY_YET:
                    throw new HINotReadyYet(device, code);
                case AuthException.FAIL_HI_NOT_FINISHED_YET:
                    throw new HINotFinishedYet(device, code);
                default:
                    throw new AuthException(device, code);
            }
        }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to HI couldn't create certificate
    /// </summary>
    public class CouldNotCreateAppDirect : AuthException
    {
        public CouldNotCreateAppDirect(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to Auth not supported
    /// </summary>
    public class AuthIsNotStarted : AuthException
    {
        public AuthIsNotStarted(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication failed due to a timeout
    /// </summary>
    public class AuthTimeOut : AuthException
    {
        public AuthTimeOut(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to token blocked length
    /// </summary>
    public class AuthBlocked : AuthException
    {
        public AuthBlocked(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to HI cannot validate any of the certificate types in the request
    /// </summary>
    public class CertificateTypeNotSupported : AuthException
    {
        public CertificateTypeNotSupported(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to type index not supported
    /// </summary>
    public class TypeIndexNotSupported : AuthException
    {
        public TypeIndexNotSupported(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to input length not supported
    /// </summary>
    public class InputLengthNotSupported : AuthException
    {
        public InputLengthNotSupported(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to Signature Verification
    /// </summary>
    public class SignatureVerification : AuthException
    {
        public SignatureVerification(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to Encryption Length
    /// </summary>
    public class EncryptedLength : AuthException
    {
        public EncryptedLength(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to plain text parameters not supported
    /// </summary>
    public class PlainTextParameters : AuthException
    {
        public PlainTextParameters(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to token needed
    /// </summary>
    public class TokenNeeded : AuthException
    {
        public TokenNeeded(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to Decrypt Error
    /// </summary>
    public class DecryptError : AuthException
    {
        public DecryptError(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to Token Not Accepted
    /// </summary>
    public class TokenNotAccepted : AuthException
    {
        public TokenNotAccepted(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to Credentials Rejected
    /// </summary>
    public class CredentialsRejected : AuthException
    {
        public CredentialsRejected(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to App is not authenticated with a certificate type that accepts the connection type
    /// </summary>
    public class ConnectionTypeNotAccepted : AuthException
    {
        public ConnectionTypeNotAccepted(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to Type not supported
    /// </summary>
    public class TypeNotSupported : AuthException
    {
        public TypeNotSupported(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to Index not supported
    /// </summary>
    public class IndexNotSupported : AuthException
    {
        public IndexNotSupported(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to App Auth Method not supported
    /// </summary>
    public class AppAuthMethodNotSupported : AuthException
    {
        public AppAuthMethodNotSupported(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to App Auth Passcode Not Accepted
    /// </summary>
    public class AppAuthPasscodeNotAccepted : AuthException
    {
        public AppAuthPasscodeNotAccepted(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to Auth Not Accepted
    /// </summary>
    public class AuthNotAccepted : AuthException
    {
        public AuthNotAccepted(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to Shared Index not supported
    /// </summary>
    public class SharedIndexNotSupported : AuthException
    {
        public SharedIndexNotSupported(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to HI Waits For Reboot
    /// </summary>
    public class HIWaitsForReboot : AuthException
    {
        public HIWaitsForReboot(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to Interrupted
    /// </summary>
    public class AuthInterrupted : AuthException
    {
        public AuthInterrupted(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to App has not been authenticated with a certificate type that accepts this type and index
    /// </summary>
    public class TypeAndCertificateNotAccepted : AuthException
    {
        public TypeAndCertificateNotAccepted(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to HI Not Ready Yet
    /// </summary>
    public class HINotReadyYet : AuthException
    {
        public HINotReadyYet(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that authentication was not accepted due to HI Not Finished Yet
    /// </summary>
    public class HINotFinishedYet : AuthException
    {
        public HINotFinishedYet(IBLEDevice device, byte errorCode) : base(device, errorCode) { }
    }

    /// <summary>
    /// Exception indicating that Key Generation failed due to a timeout
    /// </summary>
    public class TrustedBondTimeoutException : AuthException
    {
        public TrustedBondTimeoutException(IBLEDevice device) : base(device, AuthException.FAIL_TRUSTED_BOND_TIMEOUT) { }
    }

    /// <summary>
    /// Exception carrying FAIL_CANNOT_CREATE_TRUSTED_BOND.
    /// </summary>
    public class CannotCreateTrustedBondException : AuthException
    {
        public CannotCreateTrustedBondException(IBLEDevice device) : base(device, AuthException.FAIL_CANNOT_CREATE_TRUSTED_BOND) { }
    }

    /// <summary>
    /// Exception carrying FAIL_WRONG_TRUSTED_BOND_METHOD.
    /// </summary>
    public class WrongTrustedBondMethodException : AuthException
    {
        public WrongTrustedBondMethodException(IBLEDevice device) : base(device, AuthException.FAIL_WRONG_TRUSTED_BOND_METHOD) { }
    }

    /// <summary>
    /// Exception carrying FAIL_NO_TRUSTED_BOND.
    /// </summary>
    public class NoTrustedBondException : AuthException
    {
        public NoTrustedBondException(IBLEDevice device) : base(device, AuthException.FAIL_NO_TRUSTED_BOND) { }
    }
}
