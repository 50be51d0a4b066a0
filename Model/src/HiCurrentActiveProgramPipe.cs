/*
 * Keeps the model's SelectedProgramIndex and the device's active program in step, holding
 * instrument.OngoingProgramChange true for the update plus a 10 ms delay in both directions.
 */
using BLE.HI;
using System;
using System.Threading.Tasks;

namespace Model
{
	public class HICurrentActiveProgramPipe : HIPlatformInstrumentPipe<GNCurrentActiveProgram>
	{
		public override string[] ModelProperties => new string[] { "SelectedProgramIndex" };

		/// <summary>
		/// Because this is async void, callers see it return at the first await, before the flag is
		/// cleared.
		/// </summary>
		public override async void ValueChanged(GNCurrentActiveProgram property, HearingInstrument instrument)
		{
			instrument.OngoingProgramChange = true;
			instrument.SelectedProgramIndex = (ProgramIndex)property.GetProgramIndexSelector();
			await Task.Delay(10);
			instrument.OngoingProgramChange = false;
		}

		public override async Task ApplyValue(GNCurrentActiveProgram property, HearingInstrument instrument)
		{
			instrument.OngoingProgramChange = true;
			byte index = (byte)instrument.SelectedProgramIndex;
			// Writes only when the device's current program differs, so an unchanged index sends
			// nothing.
			if (!(index == property.GetCurrentActiveProgram()))
				await property.SetCurrentActiveProgram(index);
			await Task.Delay(10);
			instrument.OngoingProgramChange = false;
		}
	}
}
