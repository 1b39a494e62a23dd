/*
 * Runs an async delegate on the default thread-pool scheduler and blocks until it ends, so its
 * continuations avoid the caller's synchronization context. GetResult rethrows the original
 * exception, not an AggregateException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Streaming.DigitalTwin.Common
{
	public static class AsyncHelper
	{
		private static readonly TaskFactory _taskFactory = new TaskFactory(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

		public static void RunSync(Func<Task> task)
		{
			_taskFactory.StartNew(task).Unwrap().GetAwaiter().GetResult();
		}

		public static TResult RunSync<TResult>(Func<Task<TResult>> task)
		{
			return _taskFactory.StartNew(task).Unwrap().GetAwaiter().GetResult();
		}
	}
}
