/*
 * Stores one saved settings preset: its identity, name, program slot, address and map location,
 * creation time, left and right volumes, gains and a set of string-valued sound parameters.
 * IsSameAs decides whether two presets carry the same sound settings, and asks the ProgramManager
 * singleton whether device volumes should count. Equals and GetHashCode look only at Id, so two
 * presets with the same Id are equal even when their settings differ.
 */
using System;

namespace Gandalf
{
    using Gandalf.Classes;
    using Model;

    public class Favorite
    {
        public int Id { get; set; }
        public string FriendlyName { get; set; }
        public uint ProgramIndex { get; set; }
        public uint ProgramEnvironmentId { get; set; }
        public bool IsSelected { get; set; }
        public bool IsSelecting { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public bool LocationEnabled { get; set; }
        public MapState MapState { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTime Created { get; set; }
        public Volume DeviceVolumeLeft { get; set; }
        public Volume DeviceVolumeRight { get; set; }
        public Volume MicrophoneVolumeLeft { get; set; }
        public Volume MicrophoneVolumeRight { get; set; }
        public string ActiveSmartButtonKey { get; set; }
        public GainInfo GainInfoLeft { get; set; }
        public GainInfo GainInfoRight { get; set; }
        public string NoiseValue { get; set; }
        public string WindValue { get; set; }
        public string SpeechValue { get; set; }
        public string BeamwidthValue { get; set; }
        public string BandsplitValue { get; set; }
        public string LowpassCutoffFrequency { get; set; }
        public string HighpassCutoffFrequency { get; set; }
        public string AmplitudeModulation { get; set; }
        public string NatureSoundsUnified { get; set; }
        public bool IsDemo { get; set; }

        /// <summary>
        /// Compares the sound parameters with each type's == operator first and stops at the first
        /// difference. After that, the result depends on the ProgramManager singleton: false when
        /// it is null or has no program for this ProgramIndex.
        /// </summary>
        public bool IsSameAs(Favorite favorite)
        {
            var sameParams =
                MicrophoneVolumeLeft == favorite.MicrophoneVolumeLeft &&
                MicrophoneVolumeRight == favorite.MicrophoneVolumeRight &&
                GainInfoLeft == favorite.GainInfoLeft &&
                GainInfoRight == favorite.GainInfoRight &&
                NoiseValue == favorite.NoiseValue &&
                WindValue == favorite.WindValue &&
                SpeechValue == favorite.SpeechValue &&
                BeamwidthValue == favorite.BeamwidthValue &&
                BandsplitValue == favorite.BandsplitValue &&
                LowpassCutoffFrequency == favorite.LowpassCutoffFrequency &&
                HighpassCutoffFrequency == favorite.HighpassCutoffFrequency &&
                AmplitudeModulation == favorite.AmplitudeModulation &&
                NatureSoundsUnified == favorite.NatureSoundsUnified;

            if (!sameParams)
                return false;

            var mg = MvvmCross.Platform.Mvx.GetSingleton<ProgramManager>();

            if (mg != null)
            {
                // The stored uint is cast to the ProgramIndex type that the lookup expects.
                var program = mg.GetProgramFromHI((ProgramIndex)ProgramIndex);

                // Device volumes are compared only when the program has a device. Otherwise they
                // are ignored.
                if (program != null && program.HasDevice)
                    return DeviceVolumeLeft == favorite.DeviceVolumeLeft && DeviceVolumeRight == favorite.DeviceVolumeRight;

                // Here the program has no device, so the parameters already matched are enough:
                // true when the program exists, false when it does not.
                return program != null;
            }

            return false;
        }

		public override bool Equals (object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			// The exact type check means an instance of a subclass never equals a Favorite, even
			// with the same Id.
			if (obj.GetType() != typeof(Favorite))
			{
				return false;
			}

			return Id == ((Favorite) obj).Id;
		}

		/// <summary>
		/// The hash is the Id itself, which keeps it consistent with Equals.
		/// </summary>
		public override int GetHashCode ()
		{
			return Id;
		}
    }
}
