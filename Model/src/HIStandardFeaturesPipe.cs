/*
 * Each pipe links one hearing-instrument platform property to the HearingInstrument model.
 * ValueChanged copies a value read from the instrument into the model, and ApplyValue writes model
 * state back to the property. Most pipes here only read, so their ApplyValue returns an already
 * finished task. ModelProperties is empty in every pipe except the standard-feature pipe, which
 * names CurrentFeatureValuesChanged.
 */
using ReSound.XPlatform.BleIdentifier;
using System;
using System.Threading.Tasks;
using BLE.HI;

namespace Model
{
    public class HILastFittedIDPipe : HIPlatformInstrumentPipe<GNLastFittedID>
    {
        public override string[] ModelProperties => new string[] {  };

        public override async Task ApplyValue(GNLastFittedID property, HearingInstrument instrument)
        {
            // The last fitted ID is written as the raw bytes from BitConverter.GetBytes, so its
            // byte order is that of the running platform.
            await property.Write(BitConverter.GetBytes(instrument.LastFittedId));
        }

        public override void ValueChanged(GNLastFittedID property, HearingInstrument instrument)
        {
            instrument.LastFittedId = property.GetLastFittedID();
        }
    }

    /*
      Pipe for sending Standard Features (GAIN, BE and NC Control) to the Hearing Instrument
     */
    public class HIStandardFeaturePipe : HIPlatformInstrumentPipe<GNStdFeatures>
    {
        public override string[] ModelProperties => new string[] { "CurrentFeatureValuesChanged" };

        public override async Task ApplyValue(GNStdFeatures property, HearingInstrument instrument)
        {
            Program program = instrument.GetSelectedProgram() as Program;
            var lastKnown = property.GetLastKnownStdFeatures();
            // Sends the standard features of the currently selected program, in the BLE form held
            // by StandardFeaturesBLE.
            await property.SetStdFeatures(program.StandardFeatures.StandardFeaturesBLE);
        }

        public override void ValueChanged(GNStdFeatures property, HearingInstrument instrument)
        {
            Program program = instrument.GetSelectedProgram() as Program;
            // This is the reverse direction: the raw Data read from the instrument is stored in
            // the selected program's standard features.
            program.SetStandardFeatures(property.Data);
        }
    }

    /*
      Pipe for monitoring the battery level of the Hearing Instrument
     */
    public class HIBatteryPipe : HIPlatformInstrumentPipe<GNBatteryLevel>
    {
        public override string[] ModelProperties => new string[] {  };

        public override Task ApplyValue(GNBatteryLevel property, HearingInstrument instrument)
        {
            return Task.FromResult<object>(null);
        }

        public override void ValueChanged(GNBatteryLevel property, HearingInstrument instrument)
        {
            instrument.BatteryLevel = property.GetBatteryLevel();
        }
    }

    /*
      Pipe for monitoring state changes of the Hearing Instrument:
        - Is the Hearing Instrument beeing charged
        - Audio Streaming only
     */
    public class HIStatePipe : HIPlatformInstrumentPipe<GNHiState>
    {
        public override string[] ModelProperties => new string[] {  };

        public override Task ApplyValue(GNHiState property, HearingInstrument instrument)
        {
            return Task.FromResult<object>(null);
        }

        public override void ValueChanged(GNHiState property, HearingInstrument instrument)
        {
            // Both the charger state and the streaming flag are taken from the same notification,
            // so the two model fields are updated together.
            instrument.BatteryChargerState = property.InCharger ? HIBatteryChargerState.Charging : HIBatteryChargerState.NotCharging;
            instrument.IsStreamingAudio = property.StreamingAudio;
        }
    }

    /*
      Pipe for monitoring StreamType of the Hearing Instrument:
        - Either Stream Type 1 or Stream Type 2
     */
    public class HIStreamTypePipe : HIPlatformInstrumentPipe<GNStreamType>
    {
        public override string[] ModelProperties => new string[] {  };

        public override Task ApplyValue(GNStreamType property, HearingInstrument instrument)
        {
            return Task.FromResult<object>(null);
        }

        public override void ValueChanged(GNStreamType property, HearingInstrument instrument)
        {
            var st = property.StreamType;
            // Starts at NoMixIn, so any stream type other than Stream1 or Stream2 shows as no
            // mix-in; Stream1 maps to the phone mix-in and Stream2 to the basic-pairing mix-in.
            HIMixInState mixin = HIMixInState.NoMixIn;
            if (st == StreamType.Stream1)
                mixin = HIMixInState.IPhoneMixIn;
            else if (st == StreamType.Stream2)
                mixin = HIMixInState.BTBMixIn;

            instrument.MixInState = mixin;
        }
    }

    /*
      Pipe for monitoring StreamStatus of the Hearing Instrument:
        - Is the Hearing Instrument connected
     */
    public class HIStreamStatusPipe : HIPlatformInstrumentPipe<GNStreamStatus>
    {
        public override string[] ModelProperties => new string[] {  };

        public override Task ApplyValue(GNStreamStatus property, HearingInstrument instrument)
        {
            return Task.FromResult<object>(null);
        }

        public override void ValueChanged(GNStreamStatus property, HearingInstrument instrument)
        {
            instrument.IsDeviceConnected = property.IsConnected;
        }
    }

    /*
      Pipe for monitoring default attenuations
     */
    public class HIAttenuationDefaults : HIPlatformInstrumentPipe<GNAttenuationDefaults>
    {
        public override string[] ModelProperties => new string[] {  };

        public override Task ApplyValue(GNAttenuationDefaults property, HearingInstrument instrument)
        {
            return Task.FromResult<object>(null);
        }

        public override void ValueChanged(GNAttenuationDefaults property, HearingInstrument instrument)
        {
            // Each default volume takes the attenuation as its value and marks it true only when
            // the attenuation is exactly 0. For example, a microphone attenuation of 0 gives
            // Volume(0, true), and one of 5 gives Volume(5, false).
            instrument.DefaultMicrophoneVolume = new Volume(property.GetDefaultMicrophoneAttenuation(), property.GetDefaultMicrophoneAttenuation() == 0);
            instrument.DefaultDeviceVolume = new Volume(property.GetDefaultStreamerAttenuation(), property.GetDefaultStreamerAttenuation() == 0);
        }
    }
}
