// Stand-in for Microsoft.ML.TimeSeries's IID spike detection (IidSpikeEstimator), not served here.
using System;

namespace Microsoft.ML.Transforms.TimeSeries
{
    /// <summary>
    /// Estimator of the IID spike detector. Fitting learns nothing: a point's p-value comes from the
    /// points before it in the data the transformer is applied to.
    /// </summary>
    public sealed class IidSpikeEstimator : IEstimator<ITransformer>
    {
        private readonly string _outputColumnName;
        private readonly string _inputColumnName;
        private readonly double _confidence;
        private readonly int _pvalueHistoryLength;

        internal IidSpikeEstimator(string outputColumnName, string inputColumnName, double confidence, int pvalueHistoryLength)
        {
            _outputColumnName = outputColumnName;
            _inputColumnName = inputColumnName;
            _confidence = confidence;
            _pvalueHistoryLength = pvalueHistoryLength;
        }

        /// <summary>
        /// Checks that <paramref name="input"/> has the input column and returns the spike detector.
        /// </summary>
        /// <param name="input">The data; it may be empty.</param>
        /// <returns>The spike detector.</returns>
        public ITransformer Fit(IDataView input)
        {
            IidSpikeTransformer.CheckInput(input.Schema, _inputColumnName);
            return new IidSpikeTransformer(_outputColumnName, _inputColumnName, _confidence, _pvalueHistoryLength);
        }

        /// <summary>
        /// Not available in this stand-in: ML.NET gives no public way to describe the output column
        /// as a <see cref="SchemaShape"/>. The fitted transformer's GetOutputSchema gives the output schema.
        /// </summary>
        /// <param name="inputSchema">The input schema.</param>
        /// <returns>Never returns.</returns>
        /// <exception cref="NotSupportedException">Always.</exception>
        public SchemaShape GetOutputSchema(SchemaShape inputSchema)
        {
            throw new NotSupportedException("The IID spike estimator stand-in cannot describe its output as a schema shape; use the fitted transformer's GetOutputSchema.");
        }
    }
}
