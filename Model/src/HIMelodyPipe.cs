/*
 * Links the model's Melody to the GNMelody property: ApplyValue writes the enum as one byte, and
 * ValueChanged copies the device value back into the model.
 */
using BLE.HI;
using System;


namespace Model
{
	public class HIMelodyPipe : HIPlatformInstrumentPipe<GNMelody>
	{
		public override string[] ModelProperties => new string[] { "Melody" };

		public override async System.Threading.Tasks.Task ApplyValue(GNMelody property, HearingInstrument instrument)
        {
			await property.Write(new byte[] { (byte)instrument.Melody });
		}

		public override void ValueChanged(GNMelody property, HearingInstrument instrument)
		{
			var loggerValue = instrument.Melody;
			var internalStatus = property.GetMelody();
			// A device value not defined in the enum leaves instrument.Melody unchanged.
			if (Enum.IsDefined(typeof(HearingInstrumentMelody), internalStatus))
			{
				loggerValue = (HearingInstrumentMelody)Enum.ToObject(typeof(HearingInstrumentMelody), internalStatus);
				instrument.Melody = loggerValue;
			}
		}
	}
}
