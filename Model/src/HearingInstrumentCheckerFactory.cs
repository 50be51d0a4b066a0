/*
 * Creates a fresh checker on each call, returned as an already completed task.
 */
using Common;
using System.Threading.Tasks;

namespace Model
{
	public class HearingInstrumentCheckerFactory : ICreator<HearingInstrumentCheckerBase>
	{
		public Task<HearingInstrumentCheckerBase> CreateInstance(){
			return Task.FromResult( new HearingInstrumentCheckerBase());
		}
	}
}
