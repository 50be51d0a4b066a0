namespace Model
{
    /// <summary>
    /// The eleven program slots of an instrument, in the order of HearingInstrument's program list.
    /// Slot 4 (P5) is not used. Undefined stands for the selected program.
    /// </summary>
    public enum ProgramIndex : byte
    {
        First = 0,
        Second = 1,
        Third = 2,
        Fourth = 3,
        NotUsed = 4,
        AutoPhone = 5,
        StreamerA = 6,
        StreamerB = 7,
        StreamerC = 8,
        IPhone = 9,
        BTB = 10,
        Undefined = 0xFF
    }

    /// <summary>
    /// The seven presets the eleven programs map onto (see HearingGlobals.PresetIndexFromProgramIndex).
    /// </summary>
    public enum PresetIndex
    {
        P1 = 0,
        P2 = 1,
        P3 = 2,
        P4 = 3,
        AutoPhone = 4,
        Streamer = 5,
        MOBILEPHONE = 6,
        PRESET_NUMBER_OF_PRESET = 7
    }

    /// <summary>
    /// The program category codes the instrument reports.
    /// </summary>
    public enum ProgramCategory : byte
    {
        NoDevice = 1,
        DeviceTelecoil = 200,
        DeviceStreamer = 201,
        DeviceAudioInput = 255
    }

    /// <summary>
    /// The accessory a program streams from; the codes are those of HIProximityPairingAccessoryType.
    /// </summary>
    public enum ProgramAccessoryType : byte
    {
        NoAccessory = 0x00,
        SASType1 = 0x01,
        SpouseMicType1 = 0x02,
        SASType2 = 0x03,
        SpouseMicType2 = 0x04,
        SpouseMicProType2 = 0x05,
        SpouseMicMicroType2 = 0x06
    }

    public enum ProgramInputMode : byte
    {
        NoInputMode = 0,
        AdaptiveDirectionality = 1,
        Softswitching = 2,
        InputModeMicrophoneLeft = 3,
        InputModeTvStreamer = 4
    }

    /// <summary>
    /// The device a program uses, derived from its category and accessory type.
    /// </summary>
    public enum ProgramDeviceType
    {
        NoDevice,
        Telecoil,
        DAI,
        StreamerSAS,
        StreamerSpouseMic
    }

    /// <summary>
    /// The sides the phone is paired with.
    /// </summary>
    public enum PairingConfiguration
    {
        None,
        Left,
        Right,
        Both
    }

    public static class CommonGlobals
    {
        /// <summary>
        /// Bit of the available-programs vector that tells the vector is valid (P1 is always available).
        /// </summary>
        public const int PROG_SELECTED_NR1 = (int)ProgramIndex.First;
        public const int PROG_NUMBER_ALL_PROG = (int)ProgramIndex.BTB + 1;
    }

    public static class HICommonGlobals
    {
        /// <summary>
        /// The program index the instrument uses for "the active program".
        /// </summary>
        public const byte PROGRAM_IDENTIFIER_FOR_ACTIVE_PROGRAM = 0xFF;
    }

    public static class HearingGlobals
    {
        public static PresetIndex PresetIndexFromProgramIndex(ProgramIndex programIndex)
        {
            switch (programIndex)
            {
                case ProgramIndex.First: return PresetIndex.P1;
                case ProgramIndex.Second: return PresetIndex.P2;
                case ProgramIndex.Third: return PresetIndex.P3;
                case ProgramIndex.Fourth: return PresetIndex.P4;
                case ProgramIndex.StreamerA:
                case ProgramIndex.StreamerB:
                case ProgramIndex.StreamerC: return PresetIndex.Streamer;
                case ProgramIndex.IPhone:
                case ProgramIndex.BTB: return PresetIndex.MOBILEPHONE;
                default: return PresetIndex.AutoPhone;
            }
        }
    }
}
