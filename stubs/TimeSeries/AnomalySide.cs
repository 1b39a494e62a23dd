// Stand-in for Microsoft.ML.TimeSeries's IID spike detection (AnomalySide), not served here.
namespace Microsoft.ML.Transforms.TimeSeries
{
    /// <summary>
    /// Which departures from the preceding points count as spikes.
    /// </summary>
    public enum AnomalySide
    {
        /// <summary>
        /// Values unusually high or unusually low for the preceding points.
        /// </summary>
        TwoSided
    }
}
