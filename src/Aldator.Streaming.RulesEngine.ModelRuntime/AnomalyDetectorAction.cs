/*
 * Flags a spike in the most recent value of a series of data points using ML.NET's IID spike
 * detector. DetectSpike builds the detector lazily on its first call through InitializeModel,
 * which fits it on an empty data view, and keeps the resulting transformer for every later call.
 * Each call loads the points into a data view, runs them through the transformer and looks only at
 * the prediction for the final point.
 */
using Microsoft.ML;
using Microsoft.ML.Transforms.TimeSeries;
using Aldator.Streaming.RulesEngine.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldator.Streaming.RulesEngine.ModelRuntime
{
    public class AnomalyDetectorAction
    {

        /// <summary>
        /// Set once, by InitializeModel; its p-value history length comes from the DataPointsCount
        /// of the first call, and later calls reuse it even if that count differs.
        /// </summary>
        ITransformer _iidSpikeTransform;
        IidSpikeEstimator _iidSpikeEstimator;
        MLContext _mlContext = new MLContext();

        public AnomalyDetectorAction()
        {
        }

        public AnomalyDetails DetectSpike(AnomalyDetector ad, List<AnomalyDetectionDataPoint> datapoints)
        {
            if (this._iidSpikeTransform == null)
            {
                //We have not initialized a model, but we have datapoints.  We can
                //try creating a model and see if we can do inferencing.
                this.InitializeModel(true, ad.DataPointsCount);
            }

            // Too few points returns null with no prediction. For example, with DataPointsCount 5,
            // a list of 4 points skips this block, while 6 points are all transformed and only the
            // sixth is judged.
            if(datapoints != null &&
               datapoints.Count > 0 &&
               datapoints.Count >= ad.DataPointsCount
            )
            {
                IDataView dataView = this.CreateDataView(datapoints);
                IDataView transformedData = this._iidSpikeTransform.Transform(dataView);
                var predictions = _mlContext.Data.CreateEnumerable<SpikePrediction>(transformedData, reuseRowObject: false);

                var predictionCount = predictions.Count();

                // Throws if the prediction count differs from the input row count, since one
                // prediction comes back per input row.
                if(predictionCount != datapoints.Count)
                {
                    throw new Exception(
                        $"Something went wrong: we obtained {predictionCount} predictions and have {datapoints.Count} data points."
                    );
                }

                var lastPrediction = predictions.ElementAt(predictionCount - 1);

                // The detector's output vector starts with the alert flag, so 1 means the last
                // point was scored as a spike at 95% confidence on either side.
                if(lastPrediction.Prediction[0] == 1)
                {
                    return new AnomalyDetails()
                    {
                        PropertyName = ad.PropertyName,
                        Value = datapoints[datapoints.Count - 1].Data,
                        Timestamp = datapoints[datapoints.Count - 1].TimeStamp,
                        Details = $"Last {datapoints.Count} values: {string.Join(",", datapoints.Select((d) => d.Data))}",
                        Type = AnomalyType.Spike
                    };
                }
            }

            return null;
        }

        void InitializeModel(bool spikeDetection, int dataPointsCount)
        {
            if(spikeDetection)
            {
                // Replaces the context from the field initializer; CreateEmptyDataView and
                // CreateDataView use whichever context is current.
                this._mlContext = new MLContext();

                if(spikeDetection)
                {
                    this._iidSpikeEstimator = this._mlContext.Transforms.DetectIidSpike(
                        outputColumnName: nameof(SpikePrediction.Prediction),
                        inputColumnName: nameof(AnomalyDetectionDataPoint.Data),
                        confidence: 95,
                        pvalueHistoryLength: dataPointsCount,
                        side: AnomalySide.TwoSided
                    );

                    // Fitted on zero rows, so the history it scores against comes from the points
                    // passed to each Transform call.
                    this._iidSpikeTransform = this._iidSpikeEstimator.Fit(CreateEmptyDataView());
                }
            }
        }

        IDataView CreateEmptyDataView()
        {
            IEnumerable<AnomalyDetectionDataPoint> data = new List<AnomalyDetectionDataPoint>();
            return this._mlContext.Data.LoadFromEnumerable(data);
        }

        IDataView CreateDataView(List<AnomalyDetectionDataPoint> datapoints)
        {
            IEnumerable<AnomalyDetectionDataPoint> data = datapoints;
            return this._mlContext.Data.LoadFromEnumerable(data);
        }

    }
}
