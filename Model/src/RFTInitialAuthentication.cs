/*
 * Parses an initial RFT certificate, received as bytes, into its type, ID, HIID, Bluetooth address
 * and authentication data. All parsing happens once in the constructor, and the properties only
 * return the parsed fields. The input is an 8-byte header, a 256-byte signature, then the payload.
 * The header and payload are joined into one buffer, which the parser walks with a running offset.
 */
using System;

namespace Model
{
    public class RFTInitialAuthentication
    {
        private const ushort RSA_ENCRYPTED_MESSAGE_BYTE_SIZE = 128;
        private const ushort RSA_PAYLOAD_MESSAGE_BYTE_SIZE = 117;
        private const ushort RSA2K_SIGNATURE_BYTE_SIZE = 256;
        private const ushort CERTIFICATE_HEADER_BYTE_SIZE = 8;
        private const ushort SHA2_HASH_BYTE_SIZE = 32;
        private const ushort CHALLENGE_BYTE_SIZE = 16;

        private const ushort BT_ADDRESS_BYTE_SIZE = 6;
        private const ushort HIID_BYTE_SIZE = 20;
        private const ushort AES_KEY_BYTE_SIZE = 16;
        private const ushort AES_COUNTER_BYTE_SIZE = 16;
        private const ushort TOKEN_BASE_KEY_BYTE_SIZE = 32;

        private const ushort FSW_SESSIONKEY_ENCRYPTED_RFT_FITTING_BLOCK_KEY_BYTE_SIZE = 64;

        private const byte HI_IS_NOT_PREFITTED = 0;
        private const byte HI_IS_PREFITTED = 1;

        private UInt16 rftType;
        private Byte[] hiid;
        private UInt64 btAddress;
        private ushort hiRftAuthenticationDataLength;
        private Byte[] hiRftAuthenticationData;

        private UInt32 rftID;

        public RFTInitialAuthentication(Byte[] data)
        {
            VerifyRftInitialCommonPackageFromHsm(data);
        }

        public UInt16 RFTType
        {
            get { return rftType; }
        }

        public UInt32 RFTID
        {
            get { return rftID; }
        }

        /// <summary>
        /// Returns the current time on each read, not a value taken from the certificate.
        /// </summary>
        public DateTime Timestamp
        {
            get { return DateTime.Now; }
        }

        public Byte[] HIID
        {
            get { return hiid; }
        }

        public UInt64 BtAddress
        {
            get { return btAddress; }
        }

        public UInt16 HiRFTAuthenticationDataLength
        {
            get { return hiRftAuthenticationDataLength; }
        }

        public Byte[] HiRFTAuthenticationData
        {
            get { return hiRftAuthenticationData; }
        }

        /// <summary>
        /// The input must be at least 264 bytes, or the buffer sizes and copies below throw. After
        /// joining, the header fills bytes 0 to 7 and the payload starts at 8. Fields sit at offset
        /// 8 (type), 16 (RFTID, after the skipped 6 bytes), 20 (HIID), 40 (BT address), 46 (length)
        /// and 48 (authentication data).
        /// </summary>
        private void VerifyRftInitialCommonPackageFromHsm(Byte[] receivedRftInitialCertificate)
        {
            // Parse RSA encoded payload header and RSA signed payload

            byte[] rsaEncodedPayloadMessage = new byte[receivedRftInitialCertificate.Length - RSA2K_SIGNATURE_BYTE_SIZE];

            byte[] rsaSignature = new byte[RSA2K_SIGNATURE_BYTE_SIZE];

            Array.Copy(receivedRftInitialCertificate, 0, rsaEncodedPayloadMessage, 0, CERTIFICATE_HEADER_BYTE_SIZE);

            // Skips past the signature and copies everything after it so that it follows the
            // header directly.
            Array.Copy(receivedRftInitialCertificate, (RSA2K_SIGNATURE_BYTE_SIZE + CERTIFICATE_HEADER_BYTE_SIZE), rsaEncodedPayloadMessage, CERTIFICATE_HEADER_BYTE_SIZE, (receivedRftInitialCertificate.Length - (RSA2K_SIGNATURE_BYTE_SIZE + CERTIFICATE_HEADER_BYTE_SIZE)));

            Array.Copy(receivedRftInitialCertificate, CERTIFICATE_HEADER_BYTE_SIZE, rsaSignature, 0, RSA2K_SIGNATURE_BYTE_SIZE);

            int i = CERTIFICATE_HEADER_BYTE_SIZE;

            // Parse RFT type
            rftType = read16LE(rsaEncodedPayloadMessage, i);
            i += 2;

            // Skip 6-byte dongle serial number
            i += 6;

            // Parse RFTID
            rftID = read32LE(rsaEncodedPayloadMessage, i);
            i += 4;

            // Parse HIID
            hiid = new Byte[HIID_BYTE_SIZE];
            Array.Copy(rsaEncodedPayloadMessage, i, hiid, 0, hiid.Length);
            i += HIID_BYTE_SIZE;

            // Parse BT address
            Byte[] rawBtAddress = new Byte[8];

            // Only 6 bytes are copied into an 8-byte buffer, so the top two bytes stay zero when
            // BitConverter reads it in the platform's byte order.
            Array.Copy(rsaEncodedPayloadMessage, i, rawBtAddress, 0, BT_ADDRESS_BYTE_SIZE);
            btAddress = BitConverter.ToUInt64(rawBtAddress, 0);
            i += BT_ADDRESS_BYTE_SIZE;

            // Parse HI RFT Authentication Data length L1  : 2 bytes
            hiRftAuthenticationDataLength = read16LE(rsaEncodedPayloadMessage, i);
            i += 2;

            // Parse HI RFT Authentication Data
            hiRftAuthenticationData = new Byte[hiRftAuthenticationDataLength];
            // The length comes from the data itself; if it runs past the end of the buffer,
            // Array.Copy throws.
            Array.Copy(rsaEncodedPayloadMessage, i, hiRftAuthenticationData, 0, hiRftAuthenticationData.Length);

            i += hiRftAuthenticationDataLength;
        }

        /// <summary>
        /// Lowest byte first: bytes 0x34, 0x12 give 0x1234.
        /// </summary>
        private static UInt16 read16LE(byte[] source, int index)
        {
            UInt16 val = (UInt16)source[index + 0];
            val |= (UInt16)(((UInt16)(source[index + 1])) << 8);
            return val;
        }

        /// <summary>
        /// Assembles four bytes lowest first, so 01 00 00 00 gives 1 and 00 00 00 01 gives
        /// 16777216.
        /// </summary>
        private static UInt32 read32LE(byte[] source, int index)
        {
            UInt32 val = (UInt32)source[index + 0];
            val |= (UInt32)(source[index + 1] << 8);
            val |= (UInt32)(source[index + 2] << 16);
            val |= (UInt32)(source[index + 3] << 24);
            return val;
        }

    }

}
