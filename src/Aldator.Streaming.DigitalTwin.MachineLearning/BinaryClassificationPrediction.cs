/*
 * Output row read from a model: PredictedLabel maps to Label, and Score holds the score.
 */
using Microsoft.ML.Data;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationPrediction
    {
        [ColumnName("PredictedLabel")]
        public bool Label { get; set; }

        public float Score { get; set; }
    }
}
