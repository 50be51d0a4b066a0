/*
 * Defines the string events fed to the reboot state machine, whose guards compare the incoming
 * argument against these constants by value.
 */
using System;

namespace Gandalf.ViewModels
{
    public class RebootNeededEventNames
    {
        public const String RebootCompleted = "RebootCompleted";
        public const String RebootCancelled = "RebootCancelled";
        public const String WaitingToStartCompleted = "WaitingToStartCompleted";
        public const String ScanningSucceeded = "ScanningSucceeded";
        public const String ScanningFailed = "ScanningFailed";
        public const String ReadyCheckSucceeded = "ReadyCheckSucceeded";
        public const String ReadyCheckCancelled = "ReadyCheckCancelled";
        public const String ReadyCheckFailed = "ReadyCheckFailed";
        /// <summary>
        /// CancelConfirmed and CancelAborted are shared by all three cancel-confirmation states,
        /// and the current state decides where they lead.
        /// </summary>
        public const String CancelConfirmed = "CancelConfirmed";
        public const String CancelAborted = "CancelAborted";
    }
}
