/*
 * Applies volume and mute changes to the left and/or right instrument of the model's current
 * hearing system, as chosen by VolumeSide flags. Each change reads the instrument's Volume, edits
 * it and assigns it back through the property setter. Unmuting restores the selected program's
 * last known volume, or the instrument's default when that is undefined, and writes it as a normal
 * volume, which also clears Muted.
 */
using System;
using Model;

namespace Gandalf.Managers.VolumeManager
{
	public class VolumeManager : IVolumeManager
	{
		private readonly IHearingModel _hearingModel;

		public VolumeManager(IHearingModel hearingModel)
		{
			if (hearingModel == null) throw new ArgumentNullException("hearingModel");

			_hearingModel = hearingModel;
		}

		public void SetMicrophoneVolume(VolumeSide side, int volume)
		{
			// With both side flags set, each side is updated in turn.
			if (side.HasLeft())
				SetMicrophoneVolume(CurrentHILeft, volume);
			if (side.HasRight())
				SetMicrophoneVolume(CurrentHIRight, volume);
		}

		public void SetMicrophoneMute(VolumeSide side, bool muted)
		{
			if (side.HasLeft())
				SetMicrophoneMute(CurrentHILeft, muted);
			if (side.HasRight())
				SetMicrophoneMute(CurrentHIRight, muted);
		}

		public void SetMicrophoneUnmute(VolumeSide side)
		{
			if (side.HasLeft())
				SetMicrophoneUnmute(CurrentHILeft);
			if (side.HasRight())
				SetMicrophoneUnmute(CurrentHIRight);
		}

		public void SetDeviceVolume(VolumeSide side, int volume)
		{
			if (side.HasLeft())
				SetDeviceVolume(CurrentHILeft, volume);
			if (side.HasRight())
				SetDeviceVolume(CurrentHIRight, volume);
		}

		public void SetDeviceMute(VolumeSide side, bool muted)
		{
			if (side.HasLeft())
				SetDeviceMute(CurrentHILeft, muted);
			if (side.HasRight())
				SetDeviceMute(CurrentHIRight, muted);
		}

		public void SetDeviceUnmute(VolumeSide side)
		{
			if (side.HasLeft())
				SetDeviceUnmute(CurrentHILeft);
			if (side.HasRight())
				SetDeviceUnmute(CurrentHIRight);
		}
		
		/// <summary>
		/// Read on every access, so the result follows whichever hearing system is current at that
		/// moment.
		/// </summary>
		private IHearingInstrument CurrentHILeft
		{
			get { return _hearingModel.CurrentHearingSystem.HILeft; }
		}

		private IHearingInstrument CurrentHIRight
		{
			get { return _hearingModel.CurrentHearingSystem.HIRight; }
		}

		private void SetMicrophoneVolume(IHearingInstrument hearingInstrument, int volume)
		{
			Volume microphoneVolume = hearingInstrument.MicrophoneVolume;
			// Setting a volume always unmutes.
			microphoneVolume.Muted = false;
			// The cast keeps the low byte; in an unchecked context, 300 becomes 44.
			microphoneVolume.CurrentVolume = (byte)volume;
			hearingInstrument.MicrophoneVolume = microphoneVolume;
		}

		private void SetMicrophoneMute(IHearingInstrument hearingInstrument, bool muted)
		{
			Volume microphoneVolume = hearingInstrument.MicrophoneVolume;
			// Muting changes only the flag, and CurrentVolume is kept.
			microphoneVolume.Muted = muted;
			hearingInstrument.MicrophoneVolume = microphoneVolume;
		}
		
		private void SetMicrophoneUnmute(IHearingInstrument hearingInstrument)
		{
			// An undefined last known volume for the selected program falls back to the instrument
			// default.
			Volume microphoneVolume = hearingInstrument.GetSelectedProgram().LastKnownMicrophoneVolume;
			if (microphoneVolume.IsUndefined())
				microphoneVolume = hearingInstrument.DefaultMicrophoneVolume;
			SetMicrophoneVolume(hearingInstrument, microphoneVolume.CurrentVolume);
		}

		private void SetDeviceVolume(IHearingInstrument hearingInstrument, int volume)
		{
			Volume deviceVolume = hearingInstrument.DeviceVolume;
			deviceVolume.Muted = false;
			deviceVolume.CurrentVolume = (byte)volume;
			// As with the microphone, the volume is written back through the setter with Muted
			// cleared.
			hearingInstrument.DeviceVolume = deviceVolume;
		}

		private void SetDeviceMute(IHearingInstrument hearingInstrument, bool muted)
		{
			Volume deviceVolume = hearingInstrument.DeviceVolume;
			// Only the Muted flag changes, and the stored level stays the same.
			deviceVolume.Muted = muted;
			hearingInstrument.DeviceVolume = deviceVolume;
		}
		
		private void SetDeviceUnmute(IHearingInstrument hearingInstrument)
		{
			// Same restore order as the microphone: last known for the selected program, then the
			// default.
			Volume deviceVolume = hearingInstrument.GetSelectedProgram().LastKnownDeviceVolume;
			if (deviceVolume.IsUndefined())
				deviceVolume = hearingInstrument.DefaultDeviceVolume;
			SetDeviceVolume(hearingInstrument, deviceVolume.CurrentVolume);
		}
	}
}
