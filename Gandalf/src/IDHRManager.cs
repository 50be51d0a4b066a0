/*
 * Declares an asynchronous DHR send for a hearing instrument with a precheck, and a repository
 * that sends the data and lists DHR models.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Model;

namespace Gandalf
{
    public interface IDHRManager
    {
        Task SendDHRAsync(IHearingInstrument hearingInstrument);
        bool CanSendDHR(IHearingInstrument hearingInstrument);
    }

    public interface IDHRRepository
    {
        Task SendDRHData(IHearingInstrument hearingInstrument);
        List<DHRModel> DHRModelList { get; }
    }
}
