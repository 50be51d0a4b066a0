/*
 * The UUID, last fitted ID and firmware revision of an instrument, recorded after a successful
 * send.
 */
namespace Gandalf
{
    public class DHRModel
    {
        public string UUID { get; set; }
        public ulong LastFittedID { get; set; }
        public string Firmware { get; set; }
    }
}
