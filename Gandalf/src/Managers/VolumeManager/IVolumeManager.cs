using System;
using Common;
using MvvmCross.Platform;

namespace Gandalf.Managers.VolumeManager
{
    /// <summary>
    /// The volume manager interface.
    /// </summary>
    public interface IVolumeManager
    {
        /// <summary>
        /// Sets the microphone volume.
        /// </summary>
        /// <param name="side">The Hearing instrument side.</param>
        /// <param name="volume">The volume in percent (0-100).</param>
        void SetMicrophoneVolume(VolumeSide side, int volume);

        /// <summary>
        /// Sets the microphone mute.
        /// </summary>
        /// <param name="side">The hearing instrument side.</param>
        /// <param name="muted">If set to <c>true</c> muted.</param>
        void SetMicrophoneMute(VolumeSide side, bool muted);

        /// <summary>
        /// Sets the microphone unmute.
        /// </summary>
        /// <param name="side">The hearing instrument side.</param>
        void SetMicrophoneUnmute(VolumeSide side);

        /// <summary>
        /// Sets the volume of a speaker, receiver, attachmet.
        /// </summary>
        /// <param name="side">The side of hearing instrument.</param>
        /// <param name="volume">The in percent volume (0-100).</param>
        void SetDeviceVolume(VolumeSide side, int volume);

        /// <summary>
        /// Sets the device mute.
        /// </summary>
        /// <param name="side">The hearing instrument side.</param>
        /// <param name="muted">If set to <c>true</c> muted.</param>
        void SetDeviceMute(VolumeSide side, bool muted);

        /// <summary>
        /// Sets the device unmute.
        /// </summary>
        /// <param name="side">The hearing instrument side.</param>
        void SetDeviceUnmute(VolumeSide side);
    }

    /// <summary>
    /// Volume side to use when changing the volume
    /// </summary>
    [FlagsAttribute]
    public enum VolumeSide
    {
        /// <summary>
        /// Unknown is 0 and has no side bits, so HasFlag(VolumeSide.Unknown) is true for every
        /// value.
        /// </summary>
        Unknown = 0,
        Left = 1,
        Right = 2,
        /// <summary>
        /// All is 3, both bits set, so HasFlag(VolumeSide.Left) and HasFlag(VolumeSide.Right) are
        /// both true for All. Test sides with HasFlag or a bitwise AND, not equality, when All may
        /// be passed.
        /// </summary>
        All = Left | Right
    }
}
