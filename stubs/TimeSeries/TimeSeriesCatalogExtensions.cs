// Stand-in for Microsoft.ML.TimeSeries's IID spike detection (the DetectIidSpike catalog extension), not served here.
namespace Microsoft.ML.Transforms.TimeSeries
{
    /// <summary>
    /// Time series transforms of the transforms catalog.
    /// </summary>
    public static class TimeSeriesCatalogExtensions
    {
        /// <summary>
        /// Creates an estimator that flags spikes in an independent, identically distributed series.
        /// Each row gets a vector of three doubles in <paramref name="outputColumnName"/>:
        /// alert (1 or 0), raw score (the value) and p-value.
        /// </summary>
        /// <param name="catalog">The transforms catalog.</param>
        /// <param name="outputColumnName">The output column, a vector of three doubles.</param>
        /// <param name="inputColumnName">The input column, a single-precision float.</param>
        /// <param name="confidence">The confidence in percent (between 0 and 100, exclusive); a point is flagged when its p-value is below 1 - confidence / 100.</param>
        /// <param name="pvalueHistoryLength">How many preceding points the p-value of a point is computed from.</param>
        /// <param name="side">Which departures count as spikes (two-sided, the only side).</param>
        /// <returns>The estimator.</returns>
        public static IidSpikeEstimator DetectIidSpike(this TransformsCatalog catalog, string outputColumnName, string inputColumnName, double confidence, int pvalueHistoryLength, AnomalySide side)
        {
            return new IidSpikeEstimator(outputColumnName, inputColumnName, confidence, pvalueHistoryLength);
        }
    }
}
