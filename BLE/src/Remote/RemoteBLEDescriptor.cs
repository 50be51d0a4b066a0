/*
 * Declares RemoteBLEDescriptor, an internal class with no members.
 */
namespace BLE.Remote
{
    class RemoteBLEDescriptor 
    {
    }
}
