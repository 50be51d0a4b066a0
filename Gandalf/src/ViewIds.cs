/*
 * Holds string identifiers for the remote fine-tuning, remote firmware update and hearing aid
 * updates views as compile-time constants.
 */
namespace Gandalf
{
    public static class ViewIds
    {
        public const string RemoteFineTuningViewId = "RemoteFineTuningView";
        public const string RemoteFirmwareUpdateViewId = "RemoteFirmwareUpdate";
        public const string HearingAidUpdatesViewId = "HearingAidUpdatesView";
    }
}
