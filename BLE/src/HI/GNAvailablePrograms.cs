using Common;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to provide the Available Program mask
    /// </summary>
    public class GNAvailablePrograms : ProgramMaskProperty
    {
        /// <summary>
        /// Returns the available programs
        /// </summary>
        /// <returns>The available program mask</returns>
        public BitVector GetAvailablePrograms()
        {
            // The bit mask of available programs, decoded by the shared program-mask base class.
            return GetProgramMask();
        }
    }
}
