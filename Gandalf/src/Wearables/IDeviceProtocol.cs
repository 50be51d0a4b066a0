/*
 * Message protocol contract: builds messages, wraps a message with a type, and reads the type,
 * timestamp and content back.
 */
namespace Gandalf.Wearables
{
	public interface IDeviceProtocol : Common.IManager
	{
		Message CreateMessage ();

		Message CreateMessage (string [] keys, object value);

		Message PackMessage (Message message, MessageType type);

		MessageType TypeFromMessage (Message message);

		double TimeStampFromMessage (Message message);

		Message ContentFromMessage (Message message);
	}
}
