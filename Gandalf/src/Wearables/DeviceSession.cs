/*
 * Abstract contract for a wearable session. IsSupported returns false unless a subclass overrides
 * it.
 */
namespace Gandalf.Wearables
{
	public abstract class DeviceSession
	{
		public virtual bool IsSupported()
		{
			return false;
		}

		public abstract void Activate(object owner);
		public abstract bool HasPairedDevice();
		public abstract bool HasAppInstalled();
		public abstract bool IsAvailable();
		public abstract bool IsReady();
		public abstract void SendMessage(Message message);
	}
}
