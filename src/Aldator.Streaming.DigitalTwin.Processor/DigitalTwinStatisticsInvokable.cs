/*
 * Supplies evaluate and merge steps for statistics. StatsEval ignores both arguments and returns
 * the latest bucket from StatisticsTimerService. StatsMerge queues the two buckets in argument
 * order and combines them with Toolbox.Merge.
 */
using System.Collections.Generic;
using Aldator.Streaming.DigitalTwin.Common;

namespace Aldator.Streaming.DigitalTwin.Processor
{
	public class DigitalTwinStatisticsInvokable
	{
		public static StatisticsIntervalBucket StatsEval(object obj, string param)
		{
			return StatisticsTimerService.GetLatest();

		}
		public static StatisticsIntervalBucket StatsMerge(StatisticsIntervalBucket bucket1, StatisticsIntervalBucket bucket2)
		{
			Queue<StatisticsIntervalBucket> q = new Queue<StatisticsIntervalBucket>();
			q.Enqueue(bucket1);
			q.Enqueue(bucket2);
			return Toolbox.Merge(q);
		}

	}
}
