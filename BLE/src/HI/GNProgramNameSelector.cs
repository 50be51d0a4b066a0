/*
 * Passes the program name selector's get and set straight through to the inherited program index
 * selector methods.
 */
using System.Threading.Tasks;


namespace BLE.HI
{
    public class GNProgramNameSelector : ProgramIndexSelectorProperty
    {
        public byte GetProgramNameSelector()
        {
            return GetProgramIndexSelector();
        }

        public async Task SetProgramNameSelector(byte programIndex)
        {
            await SetProgramIndexSelector(programIndex);
        }
    }
}
