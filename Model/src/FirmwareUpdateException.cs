/*
 * Reports a failed firmware update together with the idle status, the progress reached at failure,
 * and whether a rollback is needed, which defaults to false.
 */
using System;

namespace Model
{
    public class FirmwareUpdateException : Exception
    {
        public FirmwareUpdateManagerFirmwareUpdateIdleStatus IdleStatus { get; private set; }
        public FirmwareUpdateProgress FailedWithProgress { get; private set; }
        public bool RollbackRequired { get; private set; }

        /// <summary>
        /// The base Exception gets no message.
        /// </summary>
        public FirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus idleStatus, FirmwareUpdateProgress failedWithProgress, bool rollbackRequired = false)
        {
            IdleStatus = idleStatus;
            FailedWithProgress = failedWithProgress;
            RollbackRequired = rollbackRequired;
        }
    }
}
