using System.Threading.Tasks;
using Common;

namespace BLE.GATT
{
    /// <summary>
    /// The layouts of services and characteristics the instrument platforms are described by.
    /// </summary>
    public enum GATTDescriptionPlatform
    {
        NonGN,
        Palpatine3Base,
        Palpatine4Base,
        Palpatine4,
        Palpatine5,
        Palpatine6DFU,
        Dooku1
    }

    /// <summary>
    /// Gives the GATT description of a platform, loaded once from the library's XML resources.
    /// </summary>
    public interface IGATTDescriptionManager : IManager
    {
        Task<GATTServerDescription> GetDescription(GATTDescriptionPlatform platform);
    }
}
