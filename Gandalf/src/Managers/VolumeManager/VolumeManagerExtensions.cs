/*
 * Flag helpers for VolumeSide, plus a mapping from an instrument side to a VolumeSide.
 */
namespace Gandalf.Managers.VolumeManager
{
	public static class VolumeManagerExtensions
	{
		public static bool HasSide(this VolumeSide flags, VolumeSide side)
		{
			// True only when every bit of side is set in flags; for example, Left|Right has Left.
			return (side & flags) == side;
		}
		
		public static bool HasLeft(this VolumeSide flags)
		{
			return flags.HasSide(VolumeSide.Left);
		}

		public static bool HasRight(this VolumeSide flags)
		{
			return flags.HasSide(VolumeSide.Right);
		}
		
		public static VolumeSide ToVolumeSide(this Model.HearingInstrumentSide side)
		{
			switch (side)
			{
				case Model.HearingInstrumentSide.Left:
					return VolumeSide.Left;
				case Model.HearingInstrumentSide.Right:
					return VolumeSide.Right;
				// Any other instrument side maps to Unknown.
				default:
					return VolumeSide.Unknown;
			}
		}
	}
}
