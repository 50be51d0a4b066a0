/*
 * Exception carrying a one-byte error code reported for a device. ErrorMessage maps known codes to
 * text, and ToString combines the code and the message. The mapping is a fixed switch, so codes
 * outside it still produce a message rather than failing.
 */
using System;

namespace BLE.HI
{
    public class HIPlatformException : BLEDeviceException
    {
        /// <summary>
        /// Codes 5, 8 and 10 to 12 have no constant, so they fall through to the undefined-error
        /// text.
        /// </summary>
        private const byte ErrorInvalidHandle = 1;
        private const byte ErrorReadNotPermitted = 2;
        private const byte ErrorWriteNotPermitted = 3;
        private const byte ErrorInvalidPDU = 4;
        
        private const byte ErrorCommandNotRecognized = 6;
        private const byte ErrorInvalidOffset = 7;

        private const byte ErrorTooManyErrorsBufferOverflow = 9;
        private const byte ErrorInvalidAttributeValueLength = 13;

        // DRANOZA Error
        private const byte ErrorChallengeMustBeTaken = 0x81;
        private const byte ErrorResourceBusy = 0x82;

        /// <summary>
        /// Stored unchanged; the constructor does not check it against the known codes.
        /// </summary>
        private byte errorCode;

        public HIPlatformException(IBLEDevice device, byte error)
            : base(device)
        {
            this.errorCode = error;
        }

        public byte ErrorCode
        {
            get
            {
                return errorCode;
            }
        }

        public string ErrorMessage
        {
            get
            {
                switch (errorCode)
                {
                    case ErrorInvalidHandle:
                        return "Invalid handle";
                    case ErrorReadNotPermitted:
                        return "Read not permitted";
                    case ErrorWriteNotPermitted:
                        return "Write not permitted";
                    case ErrorInvalidPDU:
                        return "Invalid PDU";
                    case ErrorCommandNotRecognized:
                        return "Command not recognized";
                    case ErrorInvalidOffset:
                        return "Invalid offset";
                    case ErrorTooManyErrorsBufferOverflow:
                        return "Too many errors - buffer overflow";
                    case ErrorInvalidAttributeValueLength:
                        return "Attribute value length";
                    case ErrorChallengeMustBeTaken:
                        return "Challenge must be taken";
                    case ErrorResourceBusy:
                        return "Resource busy";
                }
                // Reached for any unlisted code; for example 5 yields "Undefined error 5".
                return string.Format("Undefined error {0}", errorCode);

            }
        }

        public override string ToString()
        {
            // For code 2 this gives "ErrorCode=2, ErrorMessage=Read not permitted".
            return string.Format("ErrorCode={0}, ErrorMessage={1}", ErrorCode, ErrorMessage);
        }
    }
}
