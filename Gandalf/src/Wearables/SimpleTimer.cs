/*
 * One-shot timer: after dueTime milliseconds the callback runs with the given state, unless
 * Dispose cancels the delay first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
 
namespace Gandalf.Wearables
{
	internal sealed class SimpleTimer : CancellationTokenSource, IDisposable
	{
		internal SimpleTimer (SimpleTimerCallback callback, object state, int  dueTime)
		{
			// OnlyOnRanToCompletion skips the callback when the delay is cancelled. Callback and
			// state travel as the continuation's state tuple.
			Task.Delay(TimeSpan.FromMilliseconds(dueTime), Token).ContinueWith((t, s) =>
				{
					var tuple = (Tuple<SimpleTimerCallback, object>)s;
					tuple.Item1(tuple.Item2);
				}, Tuple.Create(callback, state),
				CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
		}
 
		public void Dispose()
		{
			Cancel();
		}
	}
}
