namespace Gandalf.ROS.RSR
{
	/// <summary>
	/// Represents the severity of the given report
	/// </summary>
	public enum Severity
	{
		/// <summary>
		/// No severity was selected by user
		/// </summary>
		Undefined,
		/// <summary>
		/// Ordered by rising severity after Undefined, so numeric comparison follows severity.
		/// </summary>
		SlightlyAnnoying,
		Annoying,
		HearingAidUnusable,
	}
}
