using Model;

namespace Gandalf.Wearables
{
	/// <summary>
	/// The kind of a program as the watch model stores it.
	/// </summary>
	public static class ProgramType
	{
		public const string Automatic = "automatic";
		public const string Streaming = "streaming";
		public const string Manual = "manual";

		public static string TypeFromProgram(IProgram program)
		{
			if (program.IsAutoProgram)
				return Automatic;
			return program.IsStreamingProgram ? Streaming : Manual;
		}
	}
}
