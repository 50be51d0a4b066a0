namespace Gandalf.ROS.RFU.States
{
    /// <summary>
    /// Event names are plain strings matched by value; renaming one changes what the resume flow
    /// reacts to.
    /// </summary>
    public static class RfuResumeEvent
    {
        /// <summary>
        /// Init event indicates that the Flow class is initiated.
        /// </summary>
        public const string InitCompleted = "InitCompleted";

        /// <summary>
        /// Cancel event fire when the user has requested for Resumption to halt
        /// </summary>
        public const string RequestCancel = "RequestCancel";

        /// <summary>
        /// Abort Cancel event fire when the user aborts Resumption to halt
        /// </summary>
        public const string AbortCancel = "AbortCancel";

        /// <summary>
        /// Resume with a malformed cache file or nothing at all
        /// </summary>
        public const string Resume = "Resume";

        /// <summary>
        /// Lets the flow keep waiting for the reboot instead of completing the wait.
        /// </summary>
        public const string ContinueWaitForReboot = "ContinueWaitForReboot";

        /// <summary>
        /// when requested the Init now ask for loading all offline data
        /// </summary>
        public const string WaitingForRebootCompleted = "WaitingForRebootCompleted";

        /// <summary>
        /// Cancel event fire when the resumption fail and the user wants to go back to Start state
        /// </summary>
        public const string Cancel = "Cancel";

        /// <summary>
        /// The CheckStates state will check if the DFU nees to be rebooted when it connects.
        /// This indicate that the reboot stage is handled and UI should be updated
        /// </summary>
        public const string HandlingRebootCompleted = "HandlingRebootCompleted";

        /// <summary>
        /// The close the resumption flow state machine
        /// </summary>
        public const string Close = "Close";
    }
}
