/*
 * Routes changes between device properties and the HearingInstrument model. Each pipe binds
 * property types to model property names, and HIPlatformPiping registers every pipe once in its
 * static constructor, giving each one an index. PipeToModelInstrument finds a pipe by the
 * property's runtime type and runs InvokeValueChanged, which refreshes the cached tree entry and
 * updates the model. PipeToPhysicalInstrument finds a pipe by model property name and runs
 * InvokeApplyValue, which writes the model value to the device. While a device change is being
 * applied, a per-instrument bit for that pipe stops model-to-device calls.
 */
using BLE.HI;
using Common;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Model
{
    public abstract class HIPlatformInstrumentPipe<T> where T : class, IHIProperty
    {
        public abstract void ValueChanged(T property, HearingInstrument instrument);

        public abstract Task ApplyValue(T property, HearingInstrument instrument);

        /// <summary>
        /// Model property names that route to this pipe; an empty array means model changes never
        /// reach ApplyValue.
        /// </summary>
        public abstract string[] ModelProperties { get; }

        /// <summary>
        /// Property types routed to this pipe; by default only T.
        /// </summary>
        public virtual Type[] InstrumentProperties { get { return new Type[] { typeof(T) }; } }
        internal int Index { get; set; }

        internal void InvokeValueChanged(IPlatformHolder root, T property, HearingInstrument instrument)
        {
            // Begin and End bracket the whole update, and the finally block keeps them paired even
            // when ValueChanged throws.
            NotifyPropertyChangedBase.BeginUpdating();
            try
            {
                byte[] data = property.Data;
                // BitConverter.ToString throws on null, so missing data is logged as an empty byte
                // string.
                if (data == null)
                    data = new byte[0];
                this.Log(string.Format("{0} value changed on {1} {2}", property.Platform.Device.UUID, property.GetType().Name, BitConverter.ToString(data)));
                // The cache entry is refreshed before the model is updated. LookupProperty matches
                // the exact runtime type, and when nothing matches, the refresh is skipped.
                root.LookupProperty(property.GetType())?.ValueChanged();
                this.ValueChanged(property, instrument);
            }
            catch (Exception e)
            {
                // Exceptions stop here: they are logged and not passed on to the caller.
                this.Log(string.Format("Exception {0} {1}", e.GetType().Name, e.StackTrace));
            }
            finally
            {
                NotifyPropertyChangedBase.EndUpdating();
            }
        }

        /// <summary>
        /// async void, so the reflective caller does not wait for the write. The property is
        /// fetched fresh from the platform on each call.
        /// </summary>
        internal async void InvokeApplyValue(IHIPlatform platform, HearingInstrument instrument)
        {
            try
            {
                var property = await platform.Get<T>();
                this.Log(string.Format("{0} apply on {1} {2}", property.Platform.Device.UUID, property.GetType().Name, BitConverter.ToString(property.Data ?? new byte[0])));
                await this.ApplyValue(property, instrument);
            }
            catch (Exception ex)
            {
                this.Log(string.Format("Exception {0} {1}", ex.GetType().Name, ex.StackTrace));
            }
        }
    }


    public class HIMicrophoneAttenuationPipe : HIPlatformInstrumentPipe<GNMicAttenuation>
    {
        public override string[] ModelProperties => new string[] { "MicrophoneVolume" };

        public override void ValueChanged(GNMicAttenuation property, HearingInstrument instrument)
        {
            var att = property.GetAttenuation();
            var listIndex = property.GetProgramIndex();
            // Attenuation 0 is read as muted: 0 gives Volume(0, muted), and 5 gives Volume(5, not
            // muted). The property's program index chooses which program's volume is set.
            instrument.SetMicrophoneVolumeForProgram((ProgramIndex)listIndex, new Volume(att, att == 0));
        }

        public override async Task ApplyValue(GNMicAttenuation property, HearingInstrument instrument)
        {
            Volume vol = instrument.MicrophoneVolume;
            // The reverse mapping: a muted volume writes 0 whatever its level, so muted at 7
            // writes 0 while unmuted 7 writes 7, and only when the device value differs.
            var towrite = vol.Muted ? 0 : vol.CurrentVolume;
            if (!(property.GetAttenuation() == towrite))
            {
                await property.SetAttenuation((byte)towrite);
            }
        }
    }

    public class HIStreamAttenuationPipe : HIPlatformInstrumentPipe<GNStreamAttenuation>
    {
        public override string[] ModelProperties => new string[] { "DeviceVolume" };

        public override void ValueChanged(GNStreamAttenuation property, HearingInstrument instrument)
        {
            var att = property.GetAttenuation();
            var listIndex = property.GetProgramIndex();
            instrument.SetDeviceVolumeForProgram((ProgramIndex)listIndex, new Volume(att, att == 0));
        }

        public override async Task ApplyValue(GNStreamAttenuation property, HearingInstrument instrument)
        {
            Volume vol = instrument.DeviceVolume;
            var towrite = vol.Muted ? 0 : vol.CurrentVolume;
            if (!(property.GetAttenuation() == towrite))
            {
                await property.SetAttenuation((byte)towrite);
            }
        }
    }

    public class HIGainDataPipe : HIPlatformInstrumentPipe<GNGainData>
    {
        public override string[] ModelProperties => new string[] { "GainInfo" };

        /// <summary>
        /// Both gain-data property types route to this pipe, each registered as its own key.
        /// </summary>
        public override Type[] InstrumentProperties => new Type[] { typeof(GNGainData), typeof(GNGainDataP6) };

        public override void ValueChanged(GNGainData property, HearingInstrument instrument)
        {
            instrument.SetGainInfo(property.GetGainInfo().ToModel(), false);
        }

        public override async Task ApplyValue(GNGainData property, HearingInstrument instrument)
        {
            var gainInfoBLE = instrument.GainInfo.ToBLE();
            // Compared in BLE form, so the device is written only when the converted model value
            // differs.
            if (property.GetGainInfo() != gainInfoBLE)
            {
                await property.SetGainInfo(gainInfoBLE);
            }
        }
    }

    public class HIStandardFeaturesPipe : HIPlatformInstrumentPipe<GNAllStdFeatures>
    {
        /// <summary>
        /// No model names, so this pipe only carries device values into the model.
        /// </summary>
        public override string[] ModelProperties => new string[] { };

        public override Task ApplyValue(GNAllStdFeatures property, HearingInstrument instrument)
        {
            return Task.FromResult((object)null);
        }

        public override void ValueChanged(GNAllStdFeatures property, HearingInstrument instrument)
        {
            var features = property.GetAllStdFeatures();
            int i = 0;
            // The i-th feature entry goes to AllPrograms[i]; an entry past the end of the program
            // list throws, and InvokeValueChanged logs that exception.
            foreach (var feature in features)
            {
                (instrument.AllPrograms[i++] as Program).SetStandardFeatures(new StandardFeatures(feature));
            }
        }
    }

    public class HIAvailableProgramsPipe : HIPlatformInstrumentPipe<GNAvailablePrograms>
    {
        public override string[] ModelProperties => new string[] { };

        public override void ValueChanged(GNAvailablePrograms property, HearingInstrument instrument)
        {
            var state = property.GetAvailablePrograms();
            instrument.ApplyAvailablePrograms(state);
        }

        public override Task ApplyValue(GNAvailablePrograms property, HearingInstrument instrument)
        {
            return Task.FromResult((object)null);
        }
    }

	public static class HIPlatformPiping
	{
		/// <summary>
		/// Property type to pipe, used for device-to-model routing; physicalPipes below maps model
		/// property name to pipe for the reverse direction.
		/// </summary>
		private static Dictionary<Type, object> pipes = new Dictionary<Type, object>();
		private static Dictionary<string, object> physicalPipes = new Dictionary<string, object>();
		/// <summary>
		/// Reflection results are cached per property type here and per model property name in
		/// applyChangedMethodMap, so each search runs once.
		/// </summary>
		private static Dictionary<Type, MethodInfo> valueChangedMethodMap = new Dictionary<Type, MethodInfo>();
		/// <summary>
		/// One flag vector per instrument UUID, with one bit per pipe index.
		/// </summary>
		private static Dictionary<string, BitVector> updateFlagMap = new Dictionary<string, BitVector>();
		private static Dictionary<string, MethodInfo> applyChangedMethodMap = new Dictionary<string, MethodInfo>();
		private static Dictionary<object, int> propertyToIndex = new Dictionary<object, int>();
		/// <summary>
		/// Next free index; after the static constructor it equals the number of registered pipes,
		/// 14.
		/// </summary>
		private static int lastPipeIndex = 0;

		/// <summary>
		/// Registration order fixes the pipe indices: HIAvailableProgramsPipe gets 0, HIBatteryPipe
		/// 1, and so on.
		/// </summary>
		static HIPlatformPiping()
		{
			Register(new HIAvailableProgramsPipe());
			Register(new HIBatteryPipe());
			Register(new HICurrentActiveProgramPipe());
			Register(new HIGainDataPipe());
			Register(new HIAttenuationDefaults());
			Register(new HILedPipe());
			Register(new HIMelodyPipe());
			Register(new HIMicrophoneAttenuationPipe());
			Register(new HIStandardFeaturePipe());
			Register(new HIStandardFeaturesPipe());
			Register(new HIStatePipe());
			Register(new HIStreamAttenuationPipe());
			Register(new HIStreamStatusPipe());
			Register(new HIStreamTypePipe());
		}

		private static void Register<T>(HIPlatformInstrumentPipe<T> pipe) where T : class, IHIProperty
		{
			foreach (var prop in pipe.InstrumentProperties)
			{
				// Dictionary.Add throws on a duplicate key, so two pipes claiming the same
				// property type or model name make the static constructor fail.
				pipes.Add(prop, pipe);
			}

			foreach (var modelProperty in pipe.ModelProperties)
			{
				physicalPipes.Add(modelProperty, pipe);
			}

			// The index is the value before the increment: with 3 pipes already registered, the
			// fourth gets 3 and lastPipeIndex becomes 4.
			propertyToIndex.Add(pipe, lastPipeIndex++);
			pipe.Index = lastPipeIndex - 1;
		}

		internal static void PipeToModelInstrument(IPlatformHolder root, IHIProperty property, HearingInstrument instrument)
		{
			object pipe;
			if (pipes.TryGetValue(property.GetType(), out pipe))
			{
				var bitVector = GetBitVectorForInstrument(instrument);

				int index = propertyToIndex[pipe];

				// While this bit is set, PipeToPhysicalInstrument skips this pipe for this
				// instrument, so any model-to-device call for it made during the update is
				// dropped.
				bitVector[index] = true;
				MethodInfo methodInfo;
				// Reflection is needed because the pipe is stored as object and its T varies; the
				// method found is cached per property type.
				if (!valueChangedMethodMap.TryGetValue(property.GetType(), out methodInfo))
				{
					foreach (var method in pipe.GetType().GetRuntimeMethods())
					{
						if (method.Name == "InvokeValueChanged")
						{
							methodInfo = method;
							valueChangedMethodMap.Add(property.GetType(), methodInfo);
							break;
						}
					}
				}

				if (methodInfo != null)
				{
					methodInfo?.Invoke(pipe, new object[] { root, property, instrument });
				}
				else
				{
					// With no invoker found, only the cached tree entry is refreshed.
					root.LookupProperty(property.GetType())?.ValueChanged();
				}
				// Cleared as soon as Invoke returns, while an async ValueChanged may still be
				// running.
				bitVector[index] = false;
			}
			else
			{
				// Property types with no pipe only refresh their cache entry.
				root.LookupProperty(property.GetType())?.ValueChanged();
			}
		}

		internal static void PipeToPhysicalInstrument(IHIPlatform platform, HearingInstrument instrument, string property)
		{
			object pipe;
			if (physicalPipes.TryGetValue(property, out pipe))
			{
				var bitVector = GetBitVectorForInstrument(instrument);
				int index = propertyToIndex[pipe];
				// Skipped while a device-to-model update for the same pipe and instrument is in
				// progress.
				if (!bitVector[index])
				{
					MethodInfo methodInfo;
					if (!applyChangedMethodMap.TryGetValue(property, out methodInfo))
					{
						foreach (var method in pipe.GetType().GetRuntimeMethods())
						{
							if (method.Name == "InvokeApplyValue")
							{
								methodInfo = method;
								applyChangedMethodMap.Add(property, methodInfo);
								break;
							}
						}
					}
					methodInfo?.Invoke(pipe, new object[] { platform, instrument });
				}
			}
		}

		internal static Common.BitVector GetBitVectorForInstrument(HearingInstrument instrument)
		{
			BitVector bitVector;
			if (!updateFlagMap.TryGetValue(instrument.UUID, out bitVector))
			{
				// Created on first use and sized to the number of registered pipes; entries are
				// never removed.
				bitVector = new BitVector(lastPipeIndex, null);
				updateFlagMap.Add(instrument.UUID, bitVector);
			}

			return bitVector;
		}
	}
}
