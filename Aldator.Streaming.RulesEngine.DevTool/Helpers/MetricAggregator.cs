namespace Aldator.Streaming.RulesEngine.DevTool.Windows
{
    /// <summary>
    /// How a simulation metric aggregates one property over the instances of a model.
    /// </summary>
    public enum MetricAggregator
    {
        Average,
        Min,
        Max,
        Sum,
        Count
    }
}
