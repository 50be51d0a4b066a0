/*
 * Turns firmware update events into one progress fraction that never decreases and a countdown in
 * seconds, and raises OnProgressChanged when either changes. Prepare must run first: it estimates
 * each phase's duration, turns the durations into weights that sum to 1, and resets progress. The
 * phase Update methods map progress within a phase to the phase offset plus a share of its weight.
 * All of them pass through UpdateProgress, which rounds and clamps.
 */
using System;
using System.Diagnostics;

namespace Model
{
    internal class FirmwareUpdateProgressHelper
    {
        #region -- constants --
        /// <summary>
        /// Estimated phase lengths in seconds; the writing length is computed from the byte count
        /// in Prepare.
        /// </summary>
        private const int PreparingEstimatedDuration = 9;
        private const int CompletingEstimatedDuration = 19;
        private const int WritingMinimumDuration = 6;
        private const int RebootingEstimatedDuration = 12;

        private const int MinimumNbOfBytesToWrite = 3000;
        private const int AverageBytesPerSecondWritten = 945;
        #endregion -- constants --

        #region -- events --
        public delegate void ProgressChanged(FirmwareUpdateProgress firmwareUpdateProgress);
        public event ProgressChanged OnProgressChanged;
        #endregion -- events --

        #region -- fields --
        private readonly Stopwatch totalTimeStopWatch = new Stopwatch();
        private readonly Stopwatch writingTimeStopWatch = new Stopwatch();
        private int writingEstimatedDuration;

        private int totalEstimatedDuration;
        private double preparingPhaseWeight;
        private double writingPhaseWeight;
        private double completingPhaseWeight;
        private double rebootingPhaseWeight;
        #endregion -- fields --

        #region -- properties --

        private double PreparingPhaseOffset
        {
            get
            {
                // By design as the preparing phase is always starts from 0.0
                return 0.0;
            }
        }

        /// <summary>
        /// The offsets build on each other, so each phase starts where the previous one ends. With
        /// weights 0.20, 0.13 and 0.41, writing starts at 0.20, completing at 0.33 and rebooting at
        /// 0.74.
        /// </summary>
        private double WritingPhaseOffset
        {
            get
            {
                return PreparingPhaseOffset + preparingPhaseWeight;
            }
        }

        private double CompletingPhaseOffset
        {
            get
            {
                return WritingPhaseOffset + writingPhaseWeight;
            }
        }

        private double RebootingPhaseOffset
        {
            get
            {
                return CompletingPhaseOffset + completingPhaseWeight;
            }
        }
        
        public FirmwareUpdateProgress FirmwareUpdateProgress
        {
            get { return firmwareUpdateProgress; }
            private set
            {
                // The struct's != filters out updates that change nothing, so subscribers hear
                // only real changes and receive the new value.
                if (value != firmwareUpdateProgress)
                {
                    LogTotalTimeAndProgress();

                    firmwareUpdateProgress = value;

                    if (OnProgressChanged != null)
                        OnProgressChanged(FirmwareUpdateProgress);
                }
            }
        }
        #endregion -- properties --

        #region -- methods --

        public void Prepare(int totalNbOfBytesToWrite)
        {
            // Example: 3000 bytes give a writing time of 6 s and a total of 9 + 6 + 19 + 12 = 46
            // s. The weights then round to 0.20, 0.13 and 0.41.
            writingEstimatedDuration = CalculateWritingEstimatedDuration(totalNbOfBytesToWrite);
            totalEstimatedDuration = PreparingEstimatedDuration + writingEstimatedDuration + CompletingEstimatedDuration + RebootingEstimatedDuration;

            // Alternative is ensuring that full progress is reached without calling UpdateProgress(1.0, 0) and use a clear updatePhase method that doesnt ensure progress increasing
            preparingPhaseWeight = Math.Round(((double)PreparingEstimatedDuration / totalEstimatedDuration), 2);
            writingPhaseWeight = Math.Round(((double)writingEstimatedDuration / totalEstimatedDuration), 2);
            completingPhaseWeight = Math.Round(((double)CompletingEstimatedDuration / totalEstimatedDuration), 2);
            // Rebooting takes the remainder instead of its own rounded share, so the four weights
            // add up to 1 despite rounding; here it is 0.26.
            rebootingPhaseWeight = 1.0 - preparingPhaseWeight - writingPhaseWeight - completingPhaseWeight;

            ResetProgress();
        }

        public void SetFirmwareUpdatePhase(FirmwareUpdateManagerFirmwareUpdatePhase firmwareUpdatePhase, bool updateProgress = true)
        {
            var firmwareUpdateProgress = FirmwareUpdateProgress;
            firmwareUpdateProgress.Phase = firmwareUpdatePhase;
            FirmwareUpdateProgress = firmwareUpdateProgress;

            if (firmwareUpdatePhase == FirmwareUpdateManagerFirmwareUpdatePhase.WritingCertificate)
                writingTimeStopWatch.Restart();

            // Passing updateProgress false lets a caller enter Idle without jumping to 100% and 0
            // seconds.
            if (firmwareUpdatePhase == FirmwareUpdateManagerFirmwareUpdatePhase.Idle && updateProgress)
                UpdateProgress(1.0, 0);
        }

        public void UpdatePreparingPhaseProgress(double preparingPercentageCompleted)
        {
            // Example with the 46 s plan: half of preparing gives 0.10, and 46 minus
            // Math.Round(4.5), which rounds to the even 4, gives 42 s.
            UpdateProgress(PreparingPhaseOffset + preparingPhaseWeight * preparingPercentageCompleted,
                            totalEstimatedDuration - (int)Math.Round(PreparingEstimatedDuration * preparingPercentageCompleted, 0));
        }

        public void UpdateWritingPhaseProgress(int nbOfBlocksWritten, int totalNbOfBlocksToWrite, int totalNbOfBytesWritten, int totalNbOfBytesToWrite)
        {
            // Seconds per byte: elapsed seconds divided by the bytes written so far. Multiplying it
            // by the bytes remaining gives the seconds left.
            var writingSecondsPerByte = (double)this.writingTimeStopWatch.ElapsedMilliseconds / 1000 / totalNbOfBytesWritten;
            // Example: 20 s for 10000 of 30000 bytes gives 0.002 s per byte, so 40 s for the
            // remaining 20000 bytes.
            var writingEstimatedTimeToComplete = (int)Math.Round(writingSecondsPerByte * (totalNbOfBytesToWrite - totalNbOfBytesWritten), 0);
            var timeToComplete = writingEstimatedTimeToComplete + CompletingEstimatedDuration + RebootingEstimatedDuration;

            // The countdown is held between 1 and 5 seconds below the previous value. With 40
            // before, 45 becomes 39, 30 becomes 35, and 37 stays 37.
            if (timeToComplete >= FirmwareUpdateProgress.EstimatedTimeToComplete)
            {
                // Ensures that countdown always progresses and does not fixate at same time for long period of time
                timeToComplete = FirmwareUpdateProgress.EstimatedTimeToComplete - 1;
            }
            else if (timeToComplete < FirmwareUpdateProgress.EstimatedTimeToComplete - 5)
            {
                // To avoid that current time to complete lags to far behind
                timeToComplete = FirmwareUpdateProgress.EstimatedTimeToComplete - 5;
            }
            
            // Writing progress is the byte fraction scaled by the writing weight. With 10000 of
            // 30000 bytes in the 46 s plan, that is 0.20 + 0.0433, stored as 0.24.
            UpdateProgress(WritingPhaseOffset + totalNbOfBytesWritten / (double)totalNbOfBytesToWrite * writingPhaseWeight,
                           timeToComplete);
        }

        public void UpdateCompletingPhaseProgress()
        {
            // Dirty fix as completing phase offset is not accurate
            var completingPhaseProgressStep = completingPhaseWeight / 10;
            // Each call advances by a tenth of the completing weight and stops short of the
            // rebooting offset, so repeated calls approach the rebooting share but never enter it.
            if (FirmwareUpdateProgress.PercentageCompleted + completingPhaseProgressStep < RebootingPhaseOffset)
            {
                var percentageCompleted = FirmwareUpdateProgress.PercentageCompleted + completingPhaseProgressStep;
                // The countdown scales the remaining part of the completing weight to its 19 s. At
                // 0.371, with offset 0.33 and weight 0.41, that is 0.9 × 19 ≈ 17, plus 12 for
                // rebooting.
                int estimatedTimeToComplete = (int)Math.Round((completingPhaseWeight - (percentageCompleted - CompletingPhaseOffset))/completingPhaseWeight *CompletingEstimatedDuration,0);
                UpdateProgress(percentageCompleted,estimatedTimeToComplete + RebootingEstimatedDuration);
            }
        }

        public void UpdateRebootingPhaseProgress(double connectingPercentageComplete)
        {
            // Example: half connected gives 6 s left and a fraction of 0.74 + 0.5 × 0.26 = 0.87.
            int estimatedTimeToComplete = (int)Math.Round((1.0 - connectingPercentageComplete) * RebootingEstimatedDuration, 0);
            UpdateProgress(RebootingPhaseOffset + connectingPercentageComplete * rebootingPhaseWeight, estimatedTimeToComplete);
        }

        private void LogTotalTimeAndProgress()
        {
            var totalTime = new TimeSpan(0, 0, 0, 0, (int)totalTimeStopWatch.ElapsedMilliseconds).ToString("mm\\:ss\\.fff");
        }

        private int CalculateWritingEstimatedDuration(int totalNbOfBytesToWrite)
        {
            // Bytes above 3000 add one second per 945, using integer division. For example, 97500
            // bytes give 94500 / 945 = 100 plus 6, or 106 s; anything up to 3000 bytes gives 6 s.
            return (Math.Max(totalNbOfBytesToWrite, MinimumNbOfBytesToWrite) - MinimumNbOfBytesToWrite)/AverageBytesPerSecondWritten + WritingMinimumDuration;
        }

        private void ResetProgress()
        {
            totalTimeStopWatch.Restart();
            // Goes through the property, so subscribers are told of the reset to 0% in
            // Initialising with the full estimate.
            FirmwareUpdateProgress = new FirmwareUpdateProgress { Phase = FirmwareUpdateManagerFirmwareUpdatePhase.Initialising, PercentageCompleted = 0.0, EstimatedTimeToComplete = totalEstimatedDuration};
        }

        private void UpdateProgress(double percentageCompleted, int estimatedTimeToComplete)
        {
            // Rounds to two decimals, clamps to 0..1, keeps the fraction from falling below the
            // last value, and floors the countdown at 0. The countdown itself may still rise.
            percentageCompleted = Math.Round(percentageCompleted, 2);
            if (percentageCompleted < 0)
                percentageCompleted = 0.0;
            if (percentageCompleted > 1)
                percentageCompleted = 1.0;

            // Clear for future development. No vaild use case found but keeps it from crashing application
            if (percentageCompleted < FirmwareUpdateProgress.PercentageCompleted)
                percentageCompleted = FirmwareUpdateProgress.PercentageCompleted;

            // Clear for future development. No vaild use case found but keeps it from crashing application
            if (estimatedTimeToComplete < 0)
                estimatedTimeToComplete = 0;

            var firmwareUpdateProgress = FirmwareUpdateProgress;
            firmwareUpdateProgress.PercentageCompleted = percentageCompleted;
            firmwareUpdateProgress.EstimatedTimeToComplete = estimatedTimeToComplete;
            FirmwareUpdateProgress = firmwareUpdateProgress;
        }
        
        /// <summary>
        /// Before Prepare, the helper reports Idle, complete, with 0 s left.
        /// </summary>
        private FirmwareUpdateProgress firmwareUpdateProgress = new FirmwareUpdateProgress(FirmwareUpdateManagerFirmwareUpdatePhase.Idle, 1.0, 0);
        #endregion -- methods --
    }
}
