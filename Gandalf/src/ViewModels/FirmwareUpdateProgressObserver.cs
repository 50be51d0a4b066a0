/*
 * Receives firmware update progress through IProgress and exposes the latest report as a bindable
 * property. Each Report call replaces the stored value and raises PropertyChanged, so views bound
 * to FirmwareUpdateProgress show the most recent report.
 */
using System;
using Common;
using Model;

namespace Gandalf.ViewModels
{
    internal class FirmwareUpdateProgressObserver : NotifyPropertyChangedBase, IProgress<FirmwareUpdateProgress>
    {
        FirmwareUpdateProgress firmwareUpdateProgress;
        public FirmwareUpdateProgress FirmwareUpdateProgress
        {
            get
            {
                return firmwareUpdateProgress;
            }
            internal set
            {
                firmwareUpdateProgress = value;
                RaisePropertyChanged(() => FirmwareUpdateProgress);
            }
        }

        public void Report(FirmwareUpdateProgress firmwareUpdateProgress)
        {
            FirmwareUpdateProgress = firmwareUpdateProgress;
        }
    }
}
