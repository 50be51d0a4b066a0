/*
 * Carries the hearing instrument that AppRegistrationInfo reports when its State changes to
 * Connected.
 */
using System;
using Model;

namespace Cloud
{
	public sealed class HearingInstrumentConnectedEventArgs : EventArgs
	{
		public HearingInstrumentConnectedEventArgs(IHearingInstrument instrument)
		{
			Instrument = instrument;
		}

		public IHearingInstrument Instrument { get; private set; }
	}
}
