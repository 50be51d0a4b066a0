using System;
using System.Threading;
using System.Threading.Tasks;

using Common;
using Cloud;
using MvvmCross.Platform;

namespace Gandalf.Classes
{
    public static class CancellationAndTimeoutHelper
    {
        // Used for debugging, print with this string
        private const string DebugPrefix = "#### CancellationAndTimeoutHelper: ";

        /// <summary>
        /// Cancels after internal timeout.
        /// Temp fix while we wait for a revision of http connection.
        /// </summary>
        /// <returns>The result of the task.</returns>
        /// <exception cref="Exception">Throws a TimeoutException if the task has not finished before the timout timer.</exception>
        /// <param name="task">Task to run</param>
        /// <param name="timeout">Time to wait before timout</param>
        /// <param name="cts">Send a cancellation token, is cancelled on timeout.</param>
        public static async Task<T> Run<T>(Task<T> task, TimeSpan timeout, CancellationTokenSource cts = null, bool requiresNetwork = false)
        {
            // A cancellation surfacing from the awaited task is rethrown as TimeoutException;
            // other faults of the task pass through unchanged.
            try
            {
                // Wait as fast as possible
                Task networkTask = null;
                Task resultTask;
                if (requiresNetwork)
                {
                    // wait for network as well.
                    var pollCts = new CancellationTokenSource();
                    networkTask = Task.Run(async () =>
                    {
                        CloudManager cm = await Singleton.Get<CloudManager>();

                        // Wait while availalble
                        while (!pollCts.IsCancellationRequested)
                        {
                            // Polls every 200 ms, so a lost connection is noticed up to about 200
                            // ms late. The loop ends when the cloud becomes unavailable or once
                            // the task or the timeout wins.
                            await Task.Delay(200);

                            if (!cm.IsCloudAvailable)
                            {
                                return;
                            }
                        }
                    });
                    // The first task to finish decides the outcome; WhenAny does not cancel the
                    // others. timeout must be non-negative or Timeout.InfiniteTimeSpan, else
                    // Task.Delay throws ArgumentOutOfRangeException.
                    resultTask = await Task.WhenAny(task, Task.Delay(timeout), networkTask);
                    pollCts.Cancel();
                }
                else
                {
                    resultTask = await Task.WhenAny(task, Task.Delay(timeout));
                }

                // networkTask is null without requiresNetwork, and WhenAny never returns null, so
                // this branch only fires in network mode.
                if (resultTask == networkTask)
                {
                    // we lost network access
                    if (cts != null)
                        cts.Cancel();

                    throw new NoNetworkException();
                }
                else if (resultTask == task)
                {
                    // return the result of the task
                    return await task;
                }
                else
                {
                    // only way that should happen. If timeout
                    if (cts != null)
                        cts.Cancel();

                    // change to business exception
                    throw new TimeoutException();
                }
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException();
            }
        }
    }
}
