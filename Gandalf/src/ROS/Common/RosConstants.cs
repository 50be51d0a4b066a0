/*
 * Two string constants used as fixed identifiers; const values are copied into callers at compile
 * time, so changing them means rebuilding those callers.
 */
namespace Gandalf.ROS.Common
{
	public static class RosConstants
	{
		public const string TitleId = "ROSOtherAnswerTitle";
		public const string AnswerId = "ROSOtherAnswerAnswer";
	}
}
