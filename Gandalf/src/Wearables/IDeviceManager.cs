namespace Gandalf.Wearables
{
	public interface IDeviceManager : Common.IManager
	{
		bool Active { get; }

		ConnectionManager ConnectionManager { get; }

		ModelObserver ModelObserver { get; }

		/// <summary>
		/// Returns true when starting succeeded.
		/// </summary>
		bool Start ();

		/// <summary>
		/// Checks if there is at least one device paired with current phone 
		/// </summary>
		/// <returns><c>true</c>, if device has paired device was found, <c>false</c> otherwise.</returns>
		bool DeviceHasPairedDevice ();

		/// <summary>
		/// Checks if the currently paired device has the app installed
		/// </summary>
		/// <returns><c>true</c>, if device has app installed, <c>false</c> otherwise.</returns>
		bool DeviceHasAppInstalled ();
	}
}
