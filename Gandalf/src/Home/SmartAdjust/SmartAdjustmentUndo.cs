/*
 * Holds one instrument side's settings captured before a smart adjustment, so undo can restore
 * volumes, gain and feature indexes.
 */
using Model;

namespace Gandalf.Home.SmartAdjust
{
    public class SmartAdjustmentUndo
    {
        public Volume MicrophoneVolume { get; set; }
        public Volume DeviceVolume { get; set; }
        public GainInfo Gain { get; set; }
        public int WNR { get; set; }
        public int PNR { get; set; }
        public int SF { get; set; }
    }
}
