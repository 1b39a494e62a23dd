/*
 * Trains every selected algorithm in parallel on the same CSV under a time limit and collects the
 * results. RunManualExperiment starts one task per algorithm. Each task runs TrainAlgorithm, which
 * builds a fresh BinaryClassificationExperiment, waits for training up to the limit, evaluates on
 * the held-out split and reports through the handlers. Results go into a shared
 * ConcurrentDictionary keyed by algorithm name, which holds the finished algorithms when it is
 * returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.ML;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationExperimentManager
    {
        /// <summary>
        /// Called once for each trained algorithm, and with null after a run where any algorithm
        /// failed.
        /// </summary>
        public delegate void ExperimentProgressHandler(BinaryClassificationExperimentResult experimentResult);
        /// <summary>
        /// The first argument receives message text; isError marks failure messages.
        /// </summary>
        public delegate void ExperimentStatusHandler(string algorithm, bool isError);

        public static async Task<ConcurrentDictionary<string, BinaryClassificationExperimentResult>> RunManualExperiment(string dataCollectionName,
            List<BinaryClassificationAlgorithm> binaryClassificationAlgorithmsToExclude, string pathToTrainingCsv, int maxDurationInSeconds, uint numberOfColumns,
            List<ColumnMapping> columnMappings, ExperimentStatusHandler statusHandler, ExperimentProgressHandler progressHandler)
        {
            var results = new ConcurrentDictionary<string, BinaryClassificationExperimentResult>();
            var ctx = new MLContext();

            // Null or empty exclusions mean every enum value is trained; otherwise the listed
            // values are removed.
            List<BinaryClassificationAlgorithm> binaryClassificationAlgorithms = binaryClassificationAlgorithmsToExclude == null || binaryClassificationAlgorithmsToExclude.Count == 0 ?
                                                                                 BinaryClassificationAlgorithms.GetAvailableAlgorithms() :
                                                                                 BinaryClassificationAlgorithms.GetAvailableAlgorithms().Except(binaryClassificationAlgorithmsToExclude).ToList();

            // The token only keeps tasks from starting once it has fired; a running training is
            // bounded by the delay race in TrainAlgorithm.
            CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(maxDurationInSeconds));
            CancellationToken token = cts.Token;

            var tasks = new List<Task>();
            try
            {
                foreach (BinaryClassificationAlgorithm trainer in binaryClassificationAlgorithms)
                {
                    var task = Task.Run(async () =>
                    {
                        // A false result becomes an exception, so the task fails and WhenAll
                        // reports it.
                        if (!await TrainAlgorithm(dataCollectionName, pathToTrainingCsv, numberOfColumns, columnMappings,
                            statusHandler, progressHandler, results, trainer, maxDurationInSeconds))
                            throw new OperationCanceledException();
                    }, token).ContinueWith(t =>
                    {
                        // Turns a faulted or cancelled task into a failed continuation; completed
                        // tasks pass through.
                        if (t.IsFaulted || t.Exception != null || t.IsCanceled)
                            throw new OperationCanceledException();
                    });

                    tasks.Add(task);
                }

                // WhenAll waits for every task before throwing, so all successful results are
                // already stored when the catch runs.
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                // Both handlers must be non-null here.
                statusHandler.Invoke("Some algorithms didn't complete training in the alloted time. If you provided a small dataset, algorithms may fail to train completely. If you provided a larger dataset, you can increase the max training duration and try again.", true);
                progressHandler.Invoke(null);
            }

            return results;
        }

        private static async Task<bool> TrainAlgorithm(string dataCollectionName, string pathToTrainingCsv, uint numberOfColumns,
            List<ColumnMapping> columnMappings, ExperimentStatusHandler statusHandler, ExperimentProgressHandler progressHandler,
            ConcurrentDictionary<string, BinaryClassificationExperimentResult> results, BinaryClassificationAlgorithm trainer, int maxDurationInSeconds)
        {
            try
            {
                statusHandler.Invoke("Training in progress...", false);

                var experiment = new BinaryClassificationExperiment();
                BinaryClassificationPredictionModel predictionModel = null;
                
                Task trainingTask = Task.Run(() => predictionModel = experiment.BuildAndTrain(pathToTrainingCsv, numberOfColumns, columnMappings, BinaryClassificationAlgorithms.GetTrainer(trainer)));
                // The limit is in milliseconds, so 60 seconds gives a 60000 ms delay.
                if (await Task.WhenAny(trainingTask, Task.Delay(1000 * maxDurationInSeconds)) == trainingTask)
                {
                    // Awaiting the finished task rethrows any training exception into the catch
                    // below.
                    await trainingTask;
                }
                else
                {
                    statusHandler.Invoke("At least one algorithm training did not complete in time. Select different algorithms or increase the training duration.", true);
                    return false;
                }

                // Uses the test split that the same experiment kept; non-calibrated metrics let
                // trainers without probability output still be evaluated.
                var metrics = experiment.EvaluateNonCalibrated(predictionModel, numberOfColumns, columnMappings);

                var oneExperimentResult = new BinaryClassificationExperimentResult
                {
                    DataType = GetDataType(numberOfColumns),
                    PredictionModel = predictionModel,
                    Metrics = metrics,
                    Algorithm = trainer,
                    DataCollectionName = dataCollectionName
                };

                // The handler sees the result before it is stored; the indexer replaces any entry
                // with the same key.
                progressHandler.Invoke(oneExperimentResult);
                results[trainer.ToString()] = oneExperimentResult;

                return true;
            }
            catch (Exception ex)
            {
                // Errors are written to the console and reported as false, which
                // RunManualExperiment turns into a failed task.
                Console.WriteLine(ex);
            }

            return false;
        }

        /// <summary>
        /// The count includes the label: 3 gives BinaryClassificationData2 and 11 gives
        /// BinaryClassificationData10, while any other count gives the base type.
        /// </summary>
        private static Type GetDataType(uint numberOfColumns)
        {
            switch (numberOfColumns)
            {
                case 3:
                    return typeof(BinaryClassificationData2);
                case 4:
                    return typeof(BinaryClassificationData3);
                case 5:
                    return typeof(BinaryClassificationData4);
                case 6:
                    return typeof(BinaryClassificationData5);
                case 7:
                    return typeof(BinaryClassificationData6);
                case 8:
                    return typeof(BinaryClassificationData7);
                case 9:
                    return typeof(BinaryClassificationData8);
                case 10:
                    return typeof(BinaryClassificationData9);
                case 11:
                    return typeof(BinaryClassificationData10);
                default:
                    return typeof(BinaryClassificationData);
            }
        }
    }
}
