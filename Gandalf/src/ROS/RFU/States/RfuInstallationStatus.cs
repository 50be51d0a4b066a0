namespace Gandalf.ROS.RFU.States
{
    /// <summary>
    /// Enum indicating the state on the installation
    /// </summary>
    public enum RfuInstallationStatus
    {
        /// <summary>
        /// Indicate that the installation is not started
        /// </summary>
        NotStarted,

        /// <summary>
        /// Indicate an installation in progress
        /// </summary>
        InProgress,

        /// <summary>
        /// Indicate that the installation is failing
        /// </summary>
        Failing,

        /// <summary>
        /// Indicate that the installation is succeeded
        /// </summary>
        Succeeded,

        /// <summary>
        /// Indicate that the installation is recovered
        /// </summary>
        Recovered,

        /// <summary>
        /// Indicate that the installation is Failed
        /// </summary>
        Failed,

        /// <summary>
        /// Indicate that the installation is Aborted
        /// </summary>
        Aborted,
    }
}
