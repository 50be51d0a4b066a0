namespace Gandalf.Wearables
{
	/// <summary>
	/// The advanced features the watch can show; RawValue is the type as it stands in a message.
	/// </summary>
	public sealed class FeatureType
	{
		public static readonly FeatureType Speech = new FeatureType("speech");
		public static readonly FeatureType Noise = new FeatureType("noise");
		public static readonly FeatureType Wind = new FeatureType("wind");

		public string RawValue { get; private set; }

		private FeatureType(string rawValue)
		{
			RawValue = rawValue;
		}
	}
}
