/*
 * Holds one algorithm's trained model and metrics, and can save the model under a file name that
 * it then remembers.
 */
using System;
using Microsoft.ML;
using Microsoft.ML.Data;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationExperimentResult
    {
        public Type DataType { get; set; }
        public string DataCollectionName { get; set; }
        public BinaryClassificationAlgorithm Algorithm { get; set; }
        public BinaryClassificationPredictionModel PredictionModel { get; set; }
        public BinaryClassificationMetrics Metrics { get; set; }

        private string _serializedFileName;
        public string SavedFileName => _serializedFileName;

        public void ExportToDisk(string modelName)
        {
            // For example, "line1" with FastTree gives "line1-FastTree.zip". SavedFileName is set
            // only after Save returns, so it stays null if saving throws.
            var modelFileName = modelName + "-" + Algorithm.ToString() + ".zip";

            var mlc = new MLContext();
            BinaryClassificationExperiment.Save(mlc, PredictionModel, modelFileName);

            _serializedFileName = modelFileName;
        }
    }
}
