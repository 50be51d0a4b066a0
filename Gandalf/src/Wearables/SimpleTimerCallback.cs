/*
 * Internal delegate with the same signature as System.Threading.TimerCallback: one object state
 * argument and no return value.
 */
namespace Gandalf.Wearables
{
	delegate void SimpleTimerCallback(object state);
}
