// Stand-in for Microsoft.ML.TimeSeries's IID spike detection (the fitted spike detector), not served here.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.Data;

namespace Microsoft.ML.Transforms.TimeSeries
{
    /// <summary>
    /// The spike detector. For each row it scores the input value against the distribution of the
    /// up to pvalueHistoryLength values before it (a Gaussian kernel density estimate) and writes
    /// [alert, raw score, p-value] to the output column. The output holds that column alone.
    /// </summary>
    internal sealed class IidSpikeTransformer : ITransformer
    {
        /// <summary>
        /// The p-value of a point with too little history to judge it by (fewer than two preceding points).
        /// </summary>
        private const double NoEvidencePValue = 0.5;

        private readonly string _outputColumnName;
        private readonly string _inputColumnName;
        private readonly double _alertThreshold;
        private readonly int _pvalueHistoryLength;

        internal IidSpikeTransformer(string outputColumnName, string inputColumnName, double confidence, int pvalueHistoryLength)
        {
            _outputColumnName = outputColumnName;
            _inputColumnName = inputColumnName;
            _alertThreshold = 1 - confidence / 100;
            _pvalueHistoryLength = pvalueHistoryLength;
        }

        /// <summary>
        /// False: a row's output depends on the rows before it.
        /// </summary>
        public bool IsRowToRowMapper => false;

        /// <summary>
        /// Returns the output schema: the output column alone.
        /// </summary>
        public DataViewSchema GetOutputSchema(DataViewSchema inputSchema)
        {
            CheckInput(inputSchema, _inputColumnName);
            return OutputSchema(_outputColumnName);
        }

        /// <summary>
        /// Not available: a row's output depends on the rows before it.
        /// </summary>
        public IRowToRowMapper GetRowToRowMapper(DataViewSchema inputSchema)
        {
            throw new InvalidOperationException("The IID spike detector is not a row to row mapper.");
        }

        /// <summary>
        /// Not available in this stand-in.
        /// </summary>
        public void Save(ModelSaveContext ctx)
        {
            throw new NotSupportedException("The IID spike detector stand-in cannot be saved.");
        }

        /// <summary>
        /// Scores every row of <paramref name="input"/> in order against the rows before it.
        /// </summary>
        public IDataView Transform(IDataView input)
        {
            CheckInput(input.Schema, _inputColumnName);
            float[] values = input.GetColumn<float>(_inputColumnName).ToArray();
            var rows = new List<SpikeRow>(values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                int start = Math.Max(0, i - _pvalueHistoryLength);
                double pValue = PValue(values[i], new ArraySegment<float>(values, start, i - start));
                rows.Add(new SpikeRow { Prediction = new[] { pValue < _alertThreshold ? 1.0 : 0.0, values[i], pValue } });
            }

            SchemaDefinition definition = SchemaDefinition.Create(typeof(SpikeRow));
            definition[nameof(SpikeRow.Prediction)].ColumnName = _outputColumnName;
            return new MLContext().Data.LoadFromEnumerable(rows, definition);
        }

        internal static void CheckInput(DataViewSchema schema, string inputColumnName)
        {
            DataViewSchema.Column? column = schema.GetColumnOrNull(inputColumnName);
            if (column == null || column.Value.Type != NumberDataViewType.Single)
            {
                throw new ArgumentOutOfRangeException(nameof(schema), $"The input column '{inputColumnName}' must be a single-precision float.");
            }
        }

        internal static DataViewSchema OutputSchema(string outputColumnName)
        {
            var builder = new DataViewSchema.Builder();
            builder.AddColumn(outputColumnName, new VectorDataViewType(NumberDataViewType.Double, 3));
            return builder.ToSchema();
        }

        /// <summary>
        /// The p-value of <paramref name="value"/> under the distribution of <paramref name="history"/>:
        /// a Gaussian kernel density estimate with Silverman's bandwidth, or the empirical step
        /// distribution when the history has no spread.
        /// </summary>
        private double PValue(double value, IReadOnlyList<float> history)
        {
            int n = history.Count;
            if (n < 2)
            {
                return NoEvidencePValue;
            }

            double mean = history.Average(h => (double)h);
            double sd = Math.Sqrt(history.Sum(h => (h - mean) * (h - mean)) / (n - 1));
            double bandwidth = 1.06 * sd * Math.Pow(n, -0.2);

            // Probability mass of the history below the value (ties count half).
            double below = bandwidth > 0
                ? history.Average(h => NormalCdf((value - h) / bandwidth))
                : history.Average(h => value > h ? 1.0 : value == h ? 0.5 : 0.0);

            // Two-sided: unusually high or unusually low.
            return Math.Min(1, 2 * Math.Min(below, 1 - below));
        }

        /// <summary>
        /// The standard normal distribution function (Abramowitz and Stegun 7.1.26, error below 1.5e-7).
        /// </summary>
        private static double NormalCdf(double z)
        {
            double x = Math.Abs(z) / Math.Sqrt(2);
            double t = 1 / (1 + 0.3275911 * x);
            double erf = 1 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x);
            return z >= 0 ? 0.5 * (1 + erf) : 0.5 * (1 - erf);
        }

        private sealed class SpikeRow
        {
            [VectorType(3)]
            public double[] Prediction { get; set; }
        }
    }
}
