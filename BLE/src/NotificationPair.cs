/*
 * Plain holder of a notification's name, numeric handle and byte value.
 */
namespace BLE
{
    namespace HI
    {
        internal class NotificationPair
        {
            public string Name { get; set; }
            public int Handle { get; set; }
            public byte[] Value { get; set; }
        }
    }
}
