namespace Gandalf.Managers.TrackingManager
{
	/// <summary>
	/// The tracking manager works from its constructor on, so resolving it once starts tracking;
	/// callers need no members.
	/// </summary>
	public interface ITrackingManager
	{
	}
}
