/*
 * Derives session keys by chaining SHA-256 hashes into a running commonSecret. UpdateChallenge
 * seeds it from a challenge and a base key taken from the encoder; SetPasscode, SetHIPublicKey and
 * SetSharedAppKey each replace it with SHA-256 of itself plus one more input, so the order of
 * these calls changes the result. GenerateKeys hashes the secret with three fixed labels into the
 * session and shared app keys and passes the two session keys to the encoder. GenerateAuth then
 * builds a message holding an encrypted proof string and the app's public Diffie-Hellman key.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;

namespace BLE
{
    namespace HI
    {
        internal class P6TrustKeyHandler
        {
            private Sha256Digest shaDigest;
            private static readonly byte[] appSessionString = System.Text.Encoding.UTF8.GetBytes("appsession");
            /// <summary>
            /// The label ends in a space, making it ten bytes like the appsession label; it is
            /// hashed as is, so changing it changes the derived key.
            /// </summary>
            private static readonly byte[] hiSessionString = System.Text.Encoding.UTF8.GetBytes("hisession ");
            private static readonly byte[] sharedAppKeyString = System.Text.Encoding.UTF8.GetBytes("appSharedBaseKey");
            private byte[] hikey;
            private byte[] commonSecret;
            private byte[] sharedAppKey;
            private byte[] appSession;
            private byte[] hiSession;
            private byte[] publicDHKey;
            private byte[] dhkey;
            internal byte[] SharedAppKey { get { return sharedAppKey; } }

            private ushort version;
            private ushort index;
            internal P6TrustKeyHandler(ushort version, ushort index)
            {
                shaDigest = new Sha256Digest();
                // Every derived buffer is sized to the SHA-256 output of 32 bytes, and DoFinal
                // writes into these buffers in place.
                hikey = new byte[shaDigest.GetDigestSize()];
                commonSecret = new byte[shaDigest.GetDigestSize()];
                appSession = new byte[shaDigest.GetDigestSize()];
                hiSession = new byte[shaDigest.GetDigestSize()];
                sharedAppKey = new byte[shaDigest.GetDigestSize()];
                this.version = version;
                this.index = index;
            }

            internal void UpdateChallenge(byte[] challenge, IDeEncoder coder)
            {
                // Version 1 hashes the first 20 challenge bytes before the base key; any other
                // version hashes the base key first.
                byte[] commonKey = coder.GetAppBaseKey(version, index);
                if (version == 1)
                {
                    shaDigest.BlockUpdate(challenge, 0, 20);
                    shaDigest.BlockUpdate(commonKey, 0, commonKey.Length);
                }
                else
                {
                    shaDigest.BlockUpdate(commonKey, 0, commonKey.Length);
                    shaDigest.BlockUpdate(challenge, 0, 20);
                }
                shaDigest.DoFinal(hikey, 0);
                // The optional debug hook can replace hikey before it feeds commonSecret.
                if (coder.DebugHook != null)
                {
                    hikey = coder.DebugHook.HIIDTransform(hikey);
                }
                shaDigest.Reset();
                // commonSecret becomes SHA-256 of hikey plus challenge bytes 20 to 35, so the
                // challenge must be at least 36 bytes long.
                shaDigest.BlockUpdate(hikey, 0, hikey.Length);
                shaDigest.BlockUpdate(challenge, 20, 16);
                shaDigest.DoFinal(commonSecret, 0);
            }

            internal void SetPasscode(byte[] hiid, string passcode)
            {
                // key is SHA-256 of hiid followed by the UTF-8 passcode, and is then folded into
                // commonSecret.
                byte[] key = new byte[32];
                byte[] pwd = System.Text.Encoding.UTF8.GetBytes(passcode);
                var passwordDigest = new Sha256Digest();
                passwordDigest.BlockUpdate(hiid, 0, hiid.Length);
                passwordDigest.BlockUpdate(pwd, 0, pwd.Length);
                passwordDigest.DoFinal(key, 0);
                shaDigest.Reset();
                shaDigest.BlockUpdate(commonSecret, 0, commonSecret.Length);
                shaDigest.BlockUpdate(key, 0, key.Length);
                shaDigest.DoFinal(commonSecret, 0);
            }

            internal void SetHIPublicKey(byte[] publicKey)
            {
                // A fresh key pair is made per call; the shared secret from the device's public
                // key and the app's private key is folded into commonSecret, and the app's public
                // half is kept for GenerateAuth.
                var dhParam = AESDeEncoder.GenerateParameters();
                var dhKeyPair = AESDeEncoder.GenerateKeys(dhParam);
                dhkey = AESDeEncoder.ComputeSharedSecret(publicKey, dhKeyPair.Private, dhParam);
                publicDHKey = AESDeEncoder.GetPublicKey(dhKeyPair);

                shaDigest.Reset();
                shaDigest.BlockUpdate(commonSecret, 0, commonSecret.Length);
                shaDigest.BlockUpdate(dhkey, 0, dhkey.Length);
                shaDigest.DoFinal(commonSecret, 0);
            }

            internal void GenerateKeys(IDeEncoder encoder)
            {
                shaDigest.Reset();
                shaDigest.BlockUpdate(commonSecret, 0, commonSecret.Length);
                shaDigest.BlockUpdate(appSessionString, 0, appSessionString.Length);
                // Each derived key is SHA-256 of commonSecret followed by its own label, so the
                // three keys differ while sharing one secret.
                shaDigest.DoFinal(appSession, 0);

                shaDigest.Reset();
                shaDigest.BlockUpdate(commonSecret, 0, commonSecret.Length);
                shaDigest.BlockUpdate(hiSessionString, 0, hiSessionString.Length);
                shaDigest.DoFinal(hiSession, 0);

                shaDigest.Reset();
                shaDigest.BlockUpdate(commonSecret, 0, commonSecret.Length);
                shaDigest.BlockUpdate(sharedAppKeyString, 0, sharedAppKeyString.Length);
                shaDigest.DoFinal(sharedAppKey, 0);

                encoder.SetKeys(hiSession, appSession, true);
            }

            internal void SetSharedAppKey(byte[] sharedAppKey)
            {
                shaDigest.Reset();
                shaDigest.BlockUpdate(commonSecret, 0, commonSecret.Length);
                // Only the first 16 bytes of the argument are hashed, so a shorter array throws;
                // the parameter hides the field of the same name, leaving SharedAppKey unchanged.
                shaDigest.BlockUpdate(sharedAppKey, 0, 16);
                shaDigest.DoFinal(commonSecret, 0);
            }

            internal byte[] GenerateAuth(IDeEncoder encoder, byte appConnectType, byte sharedAppIndex = 0)
            {
                byte[] encKeyProof = encoder.Encrypt(Encoding.UTF8.GetBytes("APP says hi "));
                // The public key is sent without its first byte, e.g. a 65-byte key adds 64 bytes;
                // without SetHIPublicKey the key part is empty.
                int pubKeySize = publicDHKey != null ? publicDHKey.Length - 1 : 0;
                byte[] setAppDHKeyHeader = { 0x00, 0x00, 0x04, 0x00, appConnectType, sharedAppIndex};
                // Layout is the 6-byte header, then the encrypted proof, then the trimmed public
                // key.
                byte[] setAppDHKeyData = new byte[encKeyProof.Length + setAppDHKeyHeader.Length + pubKeySize];
                System.Array.Copy(setAppDHKeyHeader, 0, setAppDHKeyData, 0, setAppDHKeyHeader.Length);
                System.Array.Copy(encKeyProof, 0, setAppDHKeyData, setAppDHKeyHeader.Length, encKeyProof.Length);
                if (publicDHKey != null)
                {
                    // The key is copied to the very end of the buffer, directly after the proof.
                    System.Array.Copy(publicDHKey, 1, setAppDHKeyData, setAppDHKeyData.Length - pubKeySize, pubKeySize);
                }
                return setAppDHKeyData;
            }
        }
    }
}
