using System.Threading.Tasks;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property for reading the Gain Data
    /// </summary>
    public class GNGainData : PlatformProperty
    {
        /// <summary>
        /// Describes if the device supports the middle selector. P6 devices will return true.
        /// </summary>
        public virtual bool MiddleSupported { get { return false; } }
        /// <summary>
        /// Describes if the device supports the cutoff frequency selector. P6 devices will return false in favor of crossover frequency selectors.
        /// </summary>
        public virtual bool CutoffFrequencySelectorSupported { get { return true; } }
        /// <summary>
        /// Describes if the device supports the crossover frequeny selectors. Currently only P6 supports crossover frequency selectors.
        /// </summary>
        public virtual bool CrossoverFrequencySelectorsSupported { get { return false; } }

        /// <summary>
        /// Returns the Instrument Gain
        /// </summary>
        /// <returns>Returns the Instrument Gain</returns>
        public virtual GainInfoBLE GetGainInfo()
        {
            // The base class decodes the data with the P4/P5 layout; subclasses override this for
            // other layouts.
            return GainDataUtility.CreateGainInfoFromGainDataP4P5(Data);
        }

        
        /// <summary>
        /// Sets the Instrument Gain
        /// </summary>
        public virtual Task SetGainInfo(GainInfoBLE value)
        {
            // Encodes the gains with the shared utility and writes them in one call.
            return Write(GainDataUtility.CreateGainDataFromGainInfo(value));
        }

        public override string ToString()
        {
            return this.GetGainInfo().ToString();
        }
    }
}
