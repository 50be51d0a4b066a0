namespace Gandalf.Wearables
{
	/// <summary>
	/// Sends model messages to the watch over the session, each wrapped with its type by the
	/// protocol.
	/// </summary>
	public class ConnectionManager
	{
		private readonly DeviceSession session;
		private readonly IDeviceProtocol protocol;

		public ConnectionManager(DeviceSession session, IDeviceProtocol protocol)
		{
			this.session = session;
			this.protocol = protocol;
		}

		public void SubmitMessage(Message message, MessageType type)
		{
			session.SendMessage(protocol.PackMessage(message, type));
		}
	}
}
