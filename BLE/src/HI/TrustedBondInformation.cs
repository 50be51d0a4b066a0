using System;

namespace BLE.HI
{
    /// <summary>
    /// A TrustedBondInformation instance defines data for trusted bond mechanism.
    /// It is an item that can be persisted in a data store.
    ///
    /// It is obtained from the API method <see cref="IHIPlatform.CreateTrustedBondUsingBoot"/> or from
    /// the API method <see cref="IHIPlatform.CreateTrustedBondUsingPasscode"/>. Step 1.
    ///
    /// On reconnection it is passed to the API method <see cref="IHIPlatform.EstablishTrustedBond"/>.
    /// Step 2 of 2.
    /// </summary>
    public struct TrustedBondInformation
    {
        /// <summary>
        /// Constructs from App Index and App secret.   
        /// </summary>
        /// <param name="appIndex">Identifier sent in step 2 of trust creation</param>
        /// <param name="appSecret">Shared secret calculated using ECCDH</param>
        public TrustedBondInformation(byte appIndex, byte[] appSecret)
        {
            SharedAppIndex = appIndex;
            SharedAppSecret = appSecret;
        }

        internal TrustedBondInformation(byte[] fromResponse, P6TrustKeyHandler tk)
        {
            SharedAppIndex = fromResponse[0];
            SharedAppSecret = tk.SharedAppKey;
        }

        public byte SharedAppIndex { get; set; }
        public byte[] SharedAppSecret { get; set; }

        /// <summary>
        /// Hex text: two characters for the index, then two per secret byte, e.g. index 3 with
        /// {0xAB} gives "03AB". Throws if SharedAppSecret is null.
        /// </summary>
        public string Serialize()
        {
            string content = SharedAppIndex.ToString("X2");
            foreach (byte x in SharedAppSecret)
            {
                content = content + x.ToString("X2");
            }
            return content;
        }

        public static TrustedBondInformation Deserialize(string data)
        {
            // Needs an even length of at least 4 (an index and at least one byte); otherwise it
            // returns a default instance with a null secret. Hex digits that are not valid make
            // Convert.ToByte throw.
            if (data.Length >= 4 && data.Length % 2 == 0)
            {
                String d = data.Substring(0, 2);
                byte ai = System.Convert.ToByte(d, 16);
                int nb = (data.Length - 2) / 2;
                byte[] c = new byte[nb];
                for (int i = 0; i < nb; i++)
                {
                    int di = (i + 1) * 2;
                    d = data.Substring(di, 2);
                    c[i] = System.Convert.ToByte(d, 16);
                }
                return new TrustedBondInformation(ai, c);
            }
            else
                return new TrustedBondInformation();
        }

        public static bool operator ==(TrustedBondInformation i1, TrustedBondInformation i2)
        {
            // Compares the secret contents; a null secret counts as empty.
            return i1.SharedAppIndex == i2.SharedAppIndex && BitConverter.ToString(i1.SharedAppSecret ?? new byte[0]) == BitConverter.ToString(i2.SharedAppSecret ?? new byte[0]);
        }

        public static bool operator !=(TrustedBondInformation i1, TrustedBondInformation i2)
        {
            return !(i1 == i2);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(TrustedBondInformation)) return false;
            var other = (TrustedBondInformation)obj;
            // Unlike ==, this compares the secret arrays by reference and GetHashCode hashes the
            // reference, so equal contents in different arrays do not match here.
            return SharedAppIndex == other.SharedAppIndex && SharedAppSecret == other.SharedAppSecret;
        }

        public override int GetHashCode()
        {
            return SharedAppIndex.GetHashCode() ^ (SharedAppSecret != null ? SharedAppSecret.GetHashCode() : 0);
        }
    }
}
