/*
 * Encrypts and decrypts link packets with AES in counter mode, and offers ECDH helpers on
 * secp256r1. GenerateParameters feeds both GenerateKeys and ComputeSharedSecret. SetKeys loads one
 * key and counter per direction; each Encrypt or Decrypt advances that direction's counter, so
 * both ends must handle packets in the same order. PassthroughDeEncoder offers the same interface
 * without any transformation.
 */
using System;
using System.Linq;
using System.IO;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Agreement.Kdf;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Engines;

namespace BLE.HI
{
    /// <summary>
    /// Encrypts and decrypts the packets of the trusted link with the session keys.
    /// </summary>
    public interface IDeEncoder
    {
        void SetKeys(byte[] decryptKey, byte[] encryptKey, bool resetCounters = true);
        byte[] Encrypt(byte[] data);
        byte[] Decrypt(byte[] data);
        /// <summary>
        /// The version picks the key table; the index does not pick the key in these
        /// implementations and is only passed on to a debug hook.
        /// </summary>
        byte[] GetAppBaseKey(int version, int index);
        IHIPlatformDebugHook DebugHook { get; set; }
    }

    /// <summary>
    /// Leaves data unchanged in both directions and ignores keys, yet hands out the same base keys
    /// as AESDeEncoder without consulting a debug hook.
    /// </summary>
    class PassthroughDeEncoder : IDeEncoder
    {
        public void SetKeys(byte[] decryptKey, byte[] encryptKey, bool resetCounters)
        {

        }

        public byte[] Encrypt(byte[] data)
        {
            return data;
        }

        public byte[] Decrypt(byte[] data)
        {
            return data;
        }

        public byte[] GetAppBaseKey(int version, int index)
        {
            if (version == 1)
                return AESDeEncoder.AppBaseKeys[0];
            else
                return AESDeEncoder.AppBaseKeys_2[0];
        }

        public IHIPlatformDebugHook DebugHook { get; set; }
    }

    public class AESDeEncoder : IDeEncoder
    {
        /// <summary>
        /// Tables used by GetAppBaseKey: version 1 takes entry 0 of AppBaseKeys, and every other
        /// version takes entry 0 of AppBaseKeys_2.
        /// </summary>
        internal static readonly byte[][] AppBaseKeys = new byte[][] { new byte[32] };

        internal static readonly byte[][] AppBaseKeys_2 = new byte[][] { new byte[32] };

        private const string ECDHCurveType = "secp256r1";

        /// <summary>
        /// Per-direction AES key and counter block: out for Encrypt, in for Decrypt. The counters
        /// advance with every block processed, so they carry state from call to call.
        /// </summary>
        private byte[] inkey = new byte[16];
        private byte[] incounter = new byte[16];
        private byte[] outkey = new byte[16];
        private byte[] outcounter = new byte[16];

        /// <summary>
        /// Callers receive the shared static array itself unless a debug hook substitutes a result.
        /// </summary>
        public byte[] GetAppBaseKey(int version, int index)
        {
            byte[] result;

            if (version == 1)
                result = AppBaseKeys[0];
            else
                result = AppBaseKeys_2[0];

            if (DebugHook != null)
                result = DebugHook.AppKey(version, index, result);

            return result;
        }

        public IHIPlatformDebugHook DebugHook { get; set; }

        /// <summary>
        /// Looks up the named curve on each call and copies its curve, generator, order, cofactor
        /// and seed into domain parameters.
        /// </summary>
        public static ECDomainParameters GenerateParameters()
        {
            X9ECParameters ec = SecNamedCurves.GetByName(ECDHCurveType);
            return new ECDomainParameters(ec.Curve, ec.G, ec.N, ec.H, ec.GetSeed());
        }

        /// <summary>
        /// Returns the encoded public point from the SubjectPublicKeyInfo structure, without the
        /// algorithm identifier.
        /// </summary>
        public static byte[] GetPublicKey(AsymmetricCipherKeyPair keyPair)
        {
            var subjectPublicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public);
            return subjectPublicKeyInfo.PublicKeyData.GetBytes();
            
        }

        /// <summary>
        /// Generates a fresh ECDH key pair on the given domain parameters with a new SecureRandom.
        /// </summary>
        public static AsymmetricCipherKeyPair GenerateKeys(ECDomainParameters parameters)
        {
            IAsymmetricCipherKeyPairGenerator kpGen = GeneratorUtilities.GetKeyPairGenerator("ECDH");
            KeyGenerationParameters kpGenParam = new ECKeyGenerationParameters(parameters, new SecureRandom());

            kpGen.Init(kpGenParam);
            AsymmetricCipherKeyPair keys = kpGen.GenerateKeyPair();
            return keys;
        }

        /// <summary>
        /// Expects the peer's public point without a format byte, for example 64 bytes of X then Y
        /// on a 256-bit curve. It prefixes 0x04 to form an uncompressed point and runs ECDH with
        /// the local private key. The secret comes back as unsigned big-endian bytes, which drop
        /// leading zero bytes and can be shorter than 32 bytes.
        /// </summary>
        public static byte[] ComputeSharedSecret(byte[] key, AsymmetricKeyParameter bPrivateKey, ECDomainParameters internalParameters)
        {
            byte[] keyEncoded = new byte[key.Length + 1];
            keyEncoded[0] = 0x04; //or 0x04 uncompressed, hardcoded
            Array.Copy(key, 0, keyEncoded, 1, key.Length);
            var a = internalParameters.Curve.DecodePoint(keyEncoded);

            var aPublicKey = new ECPublicKeyParameters(a, internalParameters);
            var bAgreement = AgreementUtilities.GetBasicAgreement("ECDH");
            bAgreement.Init(bPrivateKey);

            var bSharedSecret = bAgreement.CalculateAgreement(aPublicKey);
            return bSharedSecret.ToByteArrayUnsigned();
        }
        
        /// <summary>
        /// AES counter mode: the counter block is encrypted once per 16-byte block and the
        /// resulting keystream is XORed into the input. Both directions use this routine, so the
        /// cipher is always initialized for encryption. The input array is overwritten in place and
        /// returned, and the passed counter is advanced.
        /// </summary>
        private static byte[] CryptDecrypt(byte[] plainText, byte[] key, byte[] counter)
        {
            byte[] keystream;
            // Setup the cipher
            IBlockCipher cipher = new AesEngine();
            cipher.Init(true, new KeyParameter(key));

            using (var stream = new MemoryStream())
            {
                // Encrypt the counter to generate the keystream
                int length = plainText.Length;
                var outputBuffer = new byte[cipher.GetBlockSize()];
                // A partial tail still uses a whole block. A 20-byte packet takes two blocks,
                // advances the counter by 2 and discards 12 keystream bytes; an empty packet takes
                // none and leaves the counter unchanged.
                while (length > 0)
                {
                    length -= cipher.GetBlockSize();
                    cipher.ProcessBlock(counter, 0, outputBuffer, 0);
                    stream.Write(outputBuffer, 0, outputBuffer.Length);
                    IncrementCounter(counter);
                }

                keystream = stream.ToArray();
            }

            // XOR the keystream with the input data
            for (int i = 0; i < plainText.Length; i++)
            {
                plainText[i] ^= keystream[i];
            }

            return plainText;
        }

        /// <summary>
        /// Increments the last four counter bytes as a big-endian number, carrying while a byte
        /// wraps to zero; for example ...00 01 FF becomes ...00 02 00. A carry out of byte 12
        /// throws.
        /// </summary>
        private static void IncrementCounter(byte[] counter)
        {
            int x = 16;
            do
            {
                x--;
                counter[x]++;
            } while (counter[x] == 0 && x > 11);
            if (x == 11)
                throw new Exception("AES counter overflow!");
        }

        /// <summary>
        /// Each blob needs at least 32 bytes: bytes 0-15 become the AES key and bytes 16-31 the
        /// counter block. With resetCounters, the counter's last four bytes become 00 00 00 01, so
        /// the first block uses count 1; without it, the blob's own counter bytes are used.
        /// </summary>
        public void SetKeys(byte[] decryptKey, byte[] encryptKey, bool resetCounters = true)
        {
            Array.Copy(encryptKey, 0, outkey, 0, 16);
            Array.Copy(encryptKey, 16, outcounter, 0, 16);
            if (resetCounters)
            {
                outcounter[12] = 0;
                outcounter[13] = 0;
                outcounter[14] = 0;
                outcounter[15] = 0x01;
            }
            Array.Copy(decryptKey, 0, inkey, 0, 16);
            Array.Copy(decryptKey, 16, incounter, 0, 16);
            if (resetCounters)
            {
                incounter[12] = 0;
                incounter[13] = 0;
                incounter[14] = 0;
                incounter[15] = 0x01;
            }
        }

        /// <summary>
        /// Clones the input only for the debug hook, because CryptDecrypt overwrites it; the hook
        /// then receives both the plaintext and the ciphertext.
        /// </summary>
        public byte[] Encrypt(byte[] data)
        {
            byte[] before = DebugHook != null ? (byte[])data.Clone() : null;
            byte[] result = CryptDecrypt(data, outkey, outcounter);
            if (DebugHook != null)
                DebugHook.Encrypt(before, result);
            return result;
        }

        /// <summary>
        /// Uses the inbound key and counter; packets must be decrypted in the order they were
        /// encrypted, since each call moves the counter on.
        /// </summary>
        public byte[] Decrypt(byte[] data)
        {
            byte[] before = DebugHook != null ? (byte[])data.Clone() : null;
            byte[] result = CryptDecrypt(data, inkey, incounter);
            if (DebugHook != null)
                DebugHook.Decrypt(before, result);
            return result;
        }
    }
}
