/*
 * Links the model's Led value to the GNLed property: ApplyValue writes the enum cast to one byte,
 * and ValueChanged reads the device value and checks it against HearingInstrumentLed.
 */
using BLE.HI;
using System;


namespace Model
{
	public class HILedPipe : HIPlatformInstrumentPipe<GNLed>
	{
		public override string[] ModelProperties => new string[] { "Led" };

        public override async System.Threading.Tasks.Task ApplyValue(GNLed property, HearingInstrument instrument)
        {
			await property.Write(new byte[] { (byte)instrument.Led });
		}

		public override void ValueChanged(GNLed property, HearingInstrument instrument)
		{
			var loggerValue = instrument.Led;
			var internalStatus = property.GetLed();
			if (Enum.IsDefined(typeof(HearingInstrumentLed), internalStatus))
			{
			}
		}
	}
}
