namespace Gandalf.ROS.RFU.States
{
    /// <summary>
    /// Event names are plain strings, so a typo in a sender or a transition table compiles but
    /// never matches.
    /// </summary>
    public static class EventNames
    {
        /// <summary>
        /// Initialization completed event.
        /// </summary>
        public const string ShowingInstallTipsCompleted = "ShowingInstallTipsCompleted";

        /// <summary>
        /// Preparation completed event fired when the preparation of the RFU are done.
        /// </summary>
        public const string PreparingCompleted = "PreparingCompleted";

        /// <summary>
        /// Writing completed event fired when InstallFirmware has been completed.
        /// </summary>
        public const string WritingCompleted = "WritingCompleted";

        /// <summary>
        /// Finishing completed event fired when write to characteristics is done.
        /// </summary>
        public const string FinishingCompleted = "FinishingCompleted";

        /// <summary>
        /// Restoring completed event fired when restore has completed.
        /// This can lead to two results Failed is fired if the restore has failed.
        /// Finished is fired if final mode is hit so that the state-machine can be closed.
        /// </summary>
        public const string RestoreCompleted = "RestoreCompleted";

        /// <summary>
        /// Generic failure event, distinct from the more specific failure events below.
        /// </summary>
        public const string Fail = "Fail";

        /// <summary>
        /// Separate from Fail so a failed restore can be told apart from a failed install.
        /// </summary>
        public const string RestoreFailed = "RestoreFailed";

        public const string BluetoothFail = "BluetoothFail";

        public const string CertificateFail = "CertificateFail";

        /// <summary>
        /// Retry event fired when the installation should be retried.
        /// </summary>
        public const string Retry = "Retry";

        /// <summary>
        /// Abort event fired when the installation should be aborted.
        /// </summary>
        public const string Abort = "Abort";

        /// <summary>
        /// Restore event fired when the installation fails and is attempted to e restored.
        /// </summary>
        public const string Restore = "Restore";

        /// <summary>
        /// Close event fired when the installation is closed.
        /// </summary>
        public const string Close = "Close";

        /// <summary>
        /// User cancels event fires when the user clicks button to abort an action.
        /// </summary>
        public const string UserCancelled = "UserCancelled";

        /// <summary>
        /// Battery failure is reported by its own event, like the Bluetooth and certificate
        /// failures.
        /// </summary>
        public const string BatteryFail = "BatteryFail";
    }
}
