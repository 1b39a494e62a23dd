/*
 * Holds a model name, a property name, a MetricAggregator and a value kept as a string.
 */
using Aldator.Streaming.RulesEngine.DevTool.Windows;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    public class SimulationMetric
    {
        public string ModelName { get; set; }
        public string PropertyName { get; set; }
        public MetricAggregator Aggregator { get; set; }
        public string Value { get; set; }
    }
}
