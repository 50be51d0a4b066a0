/*
 * Renders the raw pairing-table bytes as colon-separated hex. When the payload is exactly 22
 * bytes, it splits it into a 4-byte network address, a one-byte accessory type and a 16-byte
 * hopping table. Any other length yields empty strings and type 0, which ToString shows as
 * "Unknown".
 */
using System;

namespace BLE.HI
{
    public class GNProximityPairingTable : ByteArrayProperty
    {
        public string GetProximityPairingTable()
        {
            // Works on the whole payload at any length: bytes 0A 1B become "0A:1B", and null or
            // empty gives "".
            return (Data != null && Data.Length > 0) ? BitConverter.ToString(Data).Replace("-", ":") : "";
        }

        public string GetNetworkAddress()
        {
            if (Data != null && Data.Length == 22)
            {
                byte[] networkAddress = new byte[4];
                Buffer.BlockCopy(Data, 0, networkAddress, 0, 4);
                return BitConverter.ToString(networkAddress).Replace("-", ":");
            }
            return "";
        }

        public byte GetAccessoryType()
        {
            if (Data != null && Data.Length == 22)
            {
                byte[] accessoryType = new byte[1];
                // The type is byte 4. None of these getters reads byte 5.
                Buffer.BlockCopy(Data, 4, accessoryType, 0, 1);
                return accessoryType[0];
            }
            return 0;
        }

        public string GetHoppingTable()
        {
            if (Data != null && Data.Length == 22)
            {
                byte[] hoppingTable = new byte[16];
                // Bytes 6 through 21 form the hopping table and fill the rest of the 22-byte
                // layout.
                Buffer.BlockCopy(Data, 6, hoppingTable, 0, 16);
                return BitConverter.ToString(hoppingTable).Replace("-", ":");
            }
            return "";
        }

        public override string ToString()
        {
            string name = "";
            // Codes with no case, such as 0, 7, 10 or 11, fall to "Unknown".
            switch (GetAccessoryType())
            {
                case 1:
                    name = "SAS";
                    break;
                case 2:
                    name = "SM";
                    break;
                case 3:
                    name = "SAS2";
                    break;
                case 4:
                    name = "SM2";
                    break;
                case 5:
                    name = "SMPRO2";
                    break;
                case 6:
                    name = "SMMIC2";
                    break;
                case 8:
                    name = "BTB";
                    break;
                case 9:
                    name = "BTB2";
                    break;
                case 12:
                    name = "RC";
                    break;
                case 13:
                    name = "RC2";
                    break;
                default:
                    name = "Unknown";
                    break;
            }

            // Lines are separated by a bare "\n". The padded field names keep the colons aligned.
            return string.Format("Network Address: {0}\nAccessory Type : {1} - {2}\nHopping Table  : {3}",
                GetNetworkAddress(),
                GetAccessoryType().ToString(),
                name,
                GetHoppingTable());
        }
    }
}
