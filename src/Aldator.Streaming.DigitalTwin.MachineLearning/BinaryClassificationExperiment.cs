/*
 * Trains and evaluates one model per instance. BuildAndTrain loads the CSV through
 * BinaryClassificationData, splits it into train and test sets, fits a pipeline that concatenates
 * Prop1 to PropN into Features ahead of the given trainer, and stores the test set in
 * TestDataView. Evaluate and EvaluateNonCalibrated read that stored set, so they work only after
 * BuildAndTrain on the same instance. Save writes a trained model to a file under
 * PathToSavedModels.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.ML;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    class BinaryClassificationExperiment
    {
        public BinaryClassificationPredictionModel BuildAndTrain(string pathToTrainingCsv, uint numberOfColumns, List<ColumnMapping> columnMappings,
            IEstimator<ITransformer> algorithm)
        {
            var featureColumns = new List<string>();
            // The label is not a feature, so 4 columns give Prop1, Prop2 and Prop3.
            for (int prop = 1; prop < numberOfColumns; prop++)
                featureColumns.Add(string.Format("Prop{0}", prop));

            var trainingPipeline = MlContext.Transforms.Concatenate("Features", featureColumns.ToArray())
               .Append(algorithm);

            IDataView wholeDataSet = BinaryClassificationData.GetDataView(MlContext, numberOfColumns, pathToTrainingCsv, columnMappings);
            // Only the training part is fitted; the test part is held back for evaluation.
            var split = MlContext.Data.TrainTestSplit(wholeDataSet);
            IDataView trainingDataView = split.TrainSet;
            TestDataView = split.TestSet;

            // Caching keeps the rows in memory for trainers that make several passes over the
            // data.
            trainingDataView = MlContext.Data.Cache(trainingDataView);

            ITransformer model = trainingPipeline.Fit(trainingDataView);

            return new BinaryClassificationPredictionModel(model);
        }

        public IDataView TestDataView
        {
            get; set;
        }

        public static void Save(MLContext mlContext, BinaryClassificationPredictionModel model, string modelName)
        {
            var serializedModelPath = Path.Combine(BinaryClassificationExperiment.PathToSavedModels, modelName);
            // The folder does not exist before the first model is saved on a machine.
            Directory.CreateDirectory(BinaryClassificationExperiment.PathToSavedModels);
            // With a null input schema, only the transformer is written.
            mlContext.Model.Save(model.Transformer, null, serializedModelPath);
        }

        public Microsoft.ML.Data.CalibratedBinaryClassificationMetrics Evaluate(BinaryClassificationPredictionModel model, uint numberOfColumns, List<ColumnMapping> columnMappings)
        {
            IDataView dataView = TestDataView;
            if(dataView == null)
                throw new Exception("The Testing dataset was not initialized properly.");

            var transformedTestData = model.Transformer.Transform(dataView);
            // Calibrated metrics need a Probability column, so this fits only trainers with
            // calibrated output; EvaluateNonCalibrated works for all of them.
            return MlContext.BinaryClassification.Evaluate(transformedTestData);
        }

        public Microsoft.ML.Data.BinaryClassificationMetrics EvaluateNonCalibrated(BinaryClassificationPredictionModel model, uint numberOfColumns, List<ColumnMapping> columnMappings)
        {
            IDataView dataView = TestDataView;
            if (dataView == null)
                throw new Exception("The Testing dataset was not initialized properly.");

            var transformedTestData = model.Transformer.Transform(dataView);
            return MlContext.BinaryClassification.EvaluateNonCalibrated(transformedTestData);
        }

        public IEnumerable<BinaryClassificationPrediction> Predict(BinaryClassificationPredictionModel model,
            IEnumerable<BinaryClassificationData> data)
        {
            MLContext mlContext = new MLContext();

            // Lazy: each prediction is made only as the caller enumerates.
            foreach (var d in data)
                yield return model.Predict(d);
        }

        /// <summary>
        /// A fixed folder under the user's application data; Save creates it when it is missing.
        /// </summary>
        public static string PathToSavedModels { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"AldaTor_Software\RuleBasedModels");

        /// <summary>
        /// One context per instance, shared by loading, training and evaluation.
        /// </summary>
        public MLContext MlContext { get; } = new MLContext();
        }
}
