using Common;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read the Fitted Programs mask
    /// </summary>
    public class GNFittedPrograms : ProgramMaskProperty
    {
        /// <summary>
        /// Returns the fitted programs mask
        /// </summary>
        /// <returns>The fitted programs mask</returns>
        public BitVector GetFittedPrograms()
        {
            // The fitted programs bit mask, decoded by the shared program-mask base class.
            return GetProgramMask();
        }
    }
}
