/*
 * Decodes a one- or two-byte stream status into a label and a connected flag. The platform's
 * interface type selects between two code tables. From Denmark1HH onward, 0 means idle and 4 means
 * streaming. Before it, 0 means streaming.
 */
using System;

namespace BLE.HI
{
    public class GNStreamStatus : PlatformProperty
    {
        public UInt16 GetStreamStatus()
        {
            if (Data != null)
            {
                if (Data.Length == 2)
                {
                    // BitConverter uses the machine's byte order, so on little-endian hosts 0x04
                    // 0x00 reads as 4.
                    return BitConverter.ToUInt16(Data, 0);
                }
                else if (Data.Length == 1)
                {
                    return Data[0];
                }
            }
            // A null, empty or longer payload reads as 0. The older table shows that as Streaming
            // and connected.
            return 0;
        }

        public bool IsConnected
        {
            get
            {
                UInt16 value = GetStreamStatus();
                // Relies on enum order: every interface type declared at or after Denmark1HH uses
                // the newer table.
                if (platform.InterfaceType >= HIInterfaceType.Denmark1HH)
                {
                    // Searching counts as connected in both tables, alongside the streaming code.
                    return value == 1 || value == 4;
                }
                else
                {
                    return value == 0 || value == 1;
                }
            }
        }

        public override string ToString()
        {
            string status = "";
            if (platform.InterfaceType >= HIInterfaceType.Denmark1HH)
            {
                switch (GetStreamStatus())
                {
                    case 0:
                        status = "Idle";
                        break;
                    case 1:
                        status = "Searching";
                        break;
                    case 2:
                        status = "OutOfRange";
                        break;
                    case 3:
                        status = "NotFound";
                        break;
                    case 4:
                        status = "Streaming";
                        break;
                    default:
                        status = "Unknown";
                        break;
                }
            }
            else
            {
                switch (GetStreamStatus())
                {
                    case 0:
                        status = "Streaming";
                        break;
                    case 1:
                        status = "Searching";
                        break;
                    case 2:
                        status = "OutOfRange";
                        break;
                    case 3:
                        status = "NotFound";
                        break;
                    default:
                        status = "Unknown";
                        break;
                }
            }

            // For example, value 4 under the newer table renders as "4 - Streaming (Connected)".
            return GetStreamStatus().ToString() + " - " + status + " " + (IsConnected ? "(Connected)" : "(Not Connected)");
        }
    }
}
