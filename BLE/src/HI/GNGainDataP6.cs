using System;
using System.Threading.Tasks;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property for reading the Gain Data
    /// </summary>
    public class GNGainDataP6 : GNGainData
    {
        private bool didAttachListener = false;

        /// <summary>
        /// Extracts the active program's slice from the combined gain data and caches it as this
        /// property's data.
        /// </summary>
        public async override Task<byte[]> InternalRead()
        {
            try
            {
                var gainData = await platform.Get<GNAllGainData>();
                var activeProgram = await platform.Get<GNCurrentActiveProgram>();
                // attach the listener here on read, b/c we need all data to have been read in order to support all platform stack members being pointed to P1
                // i.e. if we attach the listener before reading all of the data, then the property may become out of sync, b/c this property cannot return a cached value
                // and as a result if the check is made against the current program number in the PropertyChanged notification, then the listener may not be invoked
                if (!didAttachListener)
                {
                    didAttachListener = true;
                    // read the current active program to ensure the property will be changed in the session when required
                    await activeProgram.InternalRead();
                    activeProgram.OnPropertyChanged += PropertyChanged;
                    activeProgram.OnPropertyWritten += PropertyChanged;
                }
                var gains = await gainData.InternalRead();
                var program = activeProgram.GetCurrentActiveProgram();
                // Stays all zeros when the combined data is null or has an unexpected length.
                var programData = new byte[12];
                if (gains != null)
                {
                    if (gains.Length == 132) // The gain data stores the gains for all programs sequentially in a 12 byte array (i.e P1 gains are stored in bytes 0-11, P2 gains are stored in bytes 12-23, etc.)
                    {
                        // Program n occupies bytes 12n to 12n+11, e.g. program 2 starts at byte 24
                        // in the 132-byte (11 x 12) layout.
                        Array.Copy(gains, (program)*12, programData, 0, 12);
                    }
                    else if(gains.Length == 117) // P1 gains are stored in bytes 0-12, P2 gains are stored in bytes 13-25, etc.)
                    {
                        programData = new byte[14]; //4 Band
                        programData[0] = (byte) program;//Program[P1-P4] / streamer[SAS/BTB]
                        // Program n occupies bytes 13n to 13n+12 of the 117-byte (9 x 13) layout,
                        // copied after the program byte.
                        Array.Copy(gains, (program)*13, programData, 1, 13); // this will copy in 13 bytes of gain data [GAMA, PGA, OR, BWR, CFL, CFM, CFH, CFS, MPO, Volume, Analog Mic, BWL, BWH]
                    }
                }
                Data = programData;
                //NOTE: not calling the base method to avoid triggering a second onPropertyChanged and resetting the crossover frequency resulting in a ping pong effect in the notifications.
                NotifyListeners(this);
            }
            catch (BLEDeviceException) { }
            return Data;
        }

        public override bool MiddleSupported
        {
            get
            {
                return true;
            }
        }
        public override bool CutoffFrequencySelectorSupported
        {
            get
            {
                return false;
            }
        }

        public override bool CrossoverFrequencySelectorsSupported
        {
            get
            {
                return true;
            }
        }

        public async override Task InternalWrite(byte[] data)
        {
            var gainData = await platform.Get<GNAllGainData>();
            var activeProgram = await platform.Get<GNCurrentActiveProgram>();
            // The combined cache is patched only when it has been read; otherwise only this
            // program's bytes are written.
            if (gainData.Data != null)//last read all gain data
            {
                var program = activeProgram.GetCurrentActiveProgram();
                var gains = gainData.Data;
                if (gains.Length == 132) // fill in 12 band data with the 12 bytes
                {
                    // Writes the 12 bytes back into the active program's slot so the cache matches
                    // what is sent.
                    Array.Copy(data, 0, gains, (program) * 12, 12);
                }
                else if (gains.Length == 117)// fill in 4 band data with 13 bytes - no need to do P5 specific logic as we will use the GNGainDataD1 anyway
                {
                    // Data that is not 14 bytes long is replaced by zeros, so both the cache slot
                    // and the write become zeros.
                    if(data.Length != 14) data = new byte[14];
                    Array.Copy(data, 1, gains, (program) * 13, 13); 
                }
                gainData.Data = gains; // update all gain data before the subsequent write 
            }
            await base.InternalWrite(data); // [Program(1byte) / streamer(1byte)] | GAMA(1 or 2 bytes) | PGA(1 byte) | OR(1 byte)| BWR( 1 or 2 bytes) | CFL(1 byte)| CFM(1 byte) | CFH(1 byte)  | CFS(1 byte) | MPO( 1 byte) | Volume (1 byte) | Analog Mic(1 byte) |  BWL( 1 or 2 bytes) | BWH ( 1 or 2 bytes)
            //NOTE: Instead of passing in the GNAllGainData to write the attenuations we simply write the P5 gains by calling the base method. 
            // The reason is that we need to preserve the CFs, BWL and BWH as calculated from the P5 gains and since we do not write those, 
            // they are unmodified on the HI and thus there is no need to write them back and introduce another NV write. In addition, since we 
            // cache the GNAllGainData upon reading we still produce the exact object (except for the P5 settings which has been modified [that should be the intention ^^]) as what we read.
        }

        /// <summary>
        /// async void: exceptions other than BLEDeviceException are not observed by any caller.
        /// </summary>
        private async void PropertyChanged(IHIProperty property)
        {
            try
            {
                var gainData = await platform.Get<GNAllGainData>();
                var activeProgram = await platform.Get<GNCurrentActiveProgram>();
                // Registers only for change notifications, unlike InternalRead, which also
                // registers for writes.
                if (!didAttachListener)
                {
                    didAttachListener = true;
                    activeProgram.OnPropertyChanged += PropertyChanged;
                }
                var gains = await gainData.InternalRead();
                var program = activeProgram.GetCurrentActiveProgram();
                var programData = new byte[12];
                if (gains != null)
                {
                    if (gains.Length == 132) // The gain data stores the gains for all programs sequentially in a 12 byte array (i.e P1 gains are stored in bytes 0-11, P2 gains are stored in bytes 12-23, etc.)
                    {
                        Array.Copy(gains, (program) * 12, programData, 0, 12);
                    }
                    else if (gains.Length == 117) // P1 gains are stored in bytes 0-12, P2 gains are stored in bytes 13-25, etc.)
                    {
                        programData = new byte[14]; //4 Band
                        programData[0] = (byte)program;//Program[P1-P4] / streamer[SAS/BTB]
                        Array.Copy(gains, (program) * 13, programData, 1, 13); // this will copy in 13 bytes of gain data [GAMA, PGA, OR, BWR, CFL, CFM, CFH, CFS, MPO, Volume, Analog Mic, BWL, BWH]
                    }
                }
                Data = programData;
                //NOTE: not calling the base method to avoid triggering a second onPropertyChanged and resetting the crossover frequency resulting in a ping pong effect in the notifications.
                NotifyListeners(this);
            }
            catch (BLEDeviceException) { }
        }

        /// <summary>
        /// Returns the Instrument Gain
        /// </summary>
        /// <returns>Returns the Instrument Gain</returns>
        public override GainInfoBLE GetGainInfo()
        {
            // Fourteen bytes means a program byte followed by 13 gain bytes; everything else is
            // decoded as P6.
            if (Data != null && Data.Length == 14)
            {
                var gains = new byte[13];
                Array.Copy(Data, 1, gains, 0, 13);
                return GainDataUtility.CreateGainInfoFromGainDataD1(gains);
            }
            return GainDataUtility.CreateGainInfoFromGainDataP6(Data);
        }

        /// <summary>
        /// Sets the Instrument Gain
        /// </summary>
        public async override Task SetGainInfo(GainInfoBLE value)
        {
            // The D1 payload is prefixed with the active program index so it matches the 14-byte
            // layout read back.
            if (value.IsD1)
            {
                var gainDataByteArray = GainDataUtility.CreateGainDataFromGainInfo(value);
                var byteArray = new byte[gainDataByteArray.Length + 1]; //add one for the program
                var activeProgram = await platform.Get<GNCurrentActiveProgram>();
                byteArray[0] = activeProgram.GetCurrentActiveProgram();
                Array.Copy(gainDataByteArray, 0, byteArray, 1, gainDataByteArray.Length);
                await Write(byteArray);
            }
            else await Write(GainDataUtility.CreateGainDataFromGainInfo(value));
        }
    }
}
