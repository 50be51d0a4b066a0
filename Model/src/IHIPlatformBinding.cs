using System.Threading.Tasks;
using BLE.HI;

namespace Model
{
    /// <summary>
    /// Binds a hearing instrument of the model to the platform of its device (or to the demo).
    /// </summary>
    public interface IHIPlatformBinding
    {
        Task AttachHearingInstrumentToHIPlatform(IHearingInstrument hearingInstrumentParam, IHIPlatform hiPlatformParam, bool skipSecurityStatusCheckParam, string bimodallyPairedDeviceUUIDParam, string bimodallyPairedDeviceOwnIdParam, TrustedBondInformation? trustedBondInformationParam = null);
        void DetachHearingInstrumentFromHIPlatform(bool forget);
        IHearingInstrument HearingInstrument { get; }
        IHIPlatform HIPlatform { get; }
    }
}
