/*
 * Declares one program slot: its index, environment ids, input mode, category, accessory and
 * device type, kind flags and last known volumes. It can be observed through
 * INotifyPropertyChanged and is extended with IAdvancedFeatures.
 */
using System.ComponentModel;

namespace Model
{
    /// <summary>
    /// One program slot of an instrument, as Program models it, with its advanced features.
    /// </summary>
    public interface IProgram : INotifyPropertyChanged, IAdvancedFeatures
    {
        /// <summary>
        /// HearingGlobals.PresetIndexFromProgramIndex maps this index to a preset. StreamerA, B and
        /// C all give Streamer, IPhone and BTB give MOBILEPHONE, and NotUsed falls to AutoPhone.
        /// </summary>
        ProgramIndex Index { get; }
        uint NativeEnvironmentId { get; }
        uint UnifiedEnvironmentId { get; }
        ProgramInputMode InputMode { get; }
        string OriginalName { get; }
        string Name { get; set; }
        ProgramCategory Category { get; }
        ProgramAccessoryType AccessoryType { get; }
        bool HasDevice { get; }
        ProgramDeviceType DeviceType { get; }
        bool IsManualProgram { get; }
        bool IsNonDaiManualProgram { get; }
        bool IsAutoDAIManualProgram { get; }
        bool IsStreamingProgram { get; }
        bool IsAutoProgram { get; }
        bool IsFitted { get; }
        bool IsAvailable { get; }
        Volume LastKnownMicrophoneVolume { get; set; }
        Volume LastKnownDeviceVolume { get; set; }
    }
}
