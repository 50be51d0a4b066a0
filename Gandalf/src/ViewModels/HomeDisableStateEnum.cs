/*
 * Nine states with implicit values running from NotSet 0 through Loading 8.
 */
namespace Gandalf.ViewModels
{
    public enum HomeDisableStateEnum
    {
        NotSet, Enabled, WaitForBoot, Paired, Connecting, DisabledIssue, DisabledBatteriesCharging, DisabledBatteriesFull, Loading
    }
}
