// Stand-in for Microsoft.ML.TimeSeries's IID spike detection (AnomalySide), not served here.
namespace Microsoft.ML.Transforms.TimeSeries
{
    /// <summary>
    /// Which departures from the preceding points count as spikes.
    /// </summary>
    public enum AnomalySide
    {
        /// <summary>
        /// Only values unusually high for the preceding points.
        /// </summary>
        Positive,

        /// <summary>
        /// Only values unusually low for the preceding points.
        /// </summary>
        Negative,

        /// <summary>
        /// Values unusually high or unusually low for the preceding points.
        /// </summary>
        TwoSided
    }
}
