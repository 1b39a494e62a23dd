/*
 * Lists three anomaly kinds: spike, change point and data collection.
 */
namespace Aldator.Streaming.RulesEngine.Common
{
    public enum AnomalyType
    {
        Spike,
        ChangePoint,
        DataCollection
    }
}
