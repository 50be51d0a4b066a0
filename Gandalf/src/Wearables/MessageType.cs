/*
 * Four message types with implicit values 0 to 3; CompleteModel is 0 and the default.
 */
namespace Gandalf.Wearables
{
	public enum MessageType
	{
		CompleteModel,
		PartialModel,
		Action,
		Unknown
	}

}
