/*
 * Declares one parameterless callback for implementers to display bonded-device information.
 */
namespace Gandalf.ROS.Common
{
	public interface IDeviceBondedHandler
	{
		void ShowDeviceBondedInfo ();
	}
}
