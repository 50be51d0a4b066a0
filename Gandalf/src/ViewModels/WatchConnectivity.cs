/*
 * NotUsed is -1, so the default value 0 is NotConnected.
 */
namespace Gandalf.ViewModels
{
	public enum WatchConnectivity{
		NotUsed = -1,
		NotConnected = 0,
		Connected = 1,
	}
}
