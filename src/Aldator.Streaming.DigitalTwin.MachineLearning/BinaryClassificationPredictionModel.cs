/*
 * Wraps a trained ML.NET transformer, loaded from a file path, a stream or given directly, and
 * scores one input row at a time with it. Each constructor creates its own MLContext, sets
 * Transformer and leaves the prediction engine unset. Predict reads the input's Count, picks the
 * typed input class for that value from 1 to 10, and on the first call builds a PredictionEngine
 * for that type from Transformer. The engine is kept in an object-typed property and reused by
 * later calls, so the first call decides which input type the engine is bound to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.ML;
using Microsoft.ML.Data;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    /// <summary>
    /// Binary classification model. 
    /// </summary>
    public class BinaryClassificationPredictionModel
    {
        /// <summary>
        /// Context whose model catalog is used both to load the transformer and to build the
        /// prediction engine. Each instance gets its own, and the shown code never replaces it
        /// after construction.
        /// </summary>
        private MLContext _mlContext;

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="path"> Path to load model</param>
        public BinaryClassificationPredictionModel(string path)
        {
            _mlContext = new MLContext();
            // Loads the serialized model from the file at path. The input schema that Load returns
            // is discarded, and the engine later takes its input schema from the typed class
            // passed to CreatePredictionEngine.
            Transformer = _mlContext.Model.Load(path, out var _);
            // Engine creation waits for the first Predict call, since the input type is only known
            // from the data's Count.
            _predictionEngine = null;
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="stream"> Stream to load model</param>
        public BinaryClassificationPredictionModel(Stream stream)
        {
            _mlContext = new MLContext();
            // Reads the model from the given stream instead of a file. The returned input schema
            // is discarded here too.
            Transformer = _mlContext.Model.Load(stream, out var _);
            _predictionEngine = null;
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="transformer"> Transformer input.</param>
        public BinaryClassificationPredictionModel(ITransformer transformer)
        {
            _mlContext = new MLContext();
            // Uses an already built or trained transformer as is, with no loading step.
            Transformer = transformer;
            _predictionEngine = null;
        }

        /// <summary>
        /// Mapping column names to property names in the data.
        /// </summary>
        public List<ColumnMapping> ColumnMappings { get; set; }

        /// <summary>
        /// Loaded transformer from Stream or path.
        /// </summary>
        public ITransformer Transformer { get; }

        /// <summary>
        /// Predict
        /// </summary>
        /// <param name="data">Data used for prediction.</param>
        /// <returns>Prediction result.</returns>
        public BinaryClassificationPrediction Predict(BinaryClassificationData data)
        {
            // We should only create PredictionEngine once to improve performance, since it creation costs a lot of time.
            switch (data.Count)
            {
                // Count 1 uses the base input type itself, so data needs no cast. For example, a
                // first row with Count 1 builds a PredictionEngine<BinaryClassificationData,
                // BinaryClassificationPrediction>, and later calls reuse it.
                case 1:
                    // The null check limits the costly engine build to the first call. After that
                    // the stored engine is reused.
                    if (_predictionEngine == null)
                    {
                        _predictionEngine = _mlContext.Model.CreatePredictionEngine<BinaryClassificationData, BinaryClassificationPrediction>(Transformer);
                    }

                    // The stored engine is held as object, so it is cast back to its generic type
                    // before Predict is called.
                    return (_predictionEngine as PredictionEngine<BinaryClassificationData, BinaryClassificationPrediction>).Predict(data);
                case 2:
                    if (_predictionEngine == null)
                    {
                        _predictionEngine = _mlContext.Model.CreatePredictionEngine<BinaryClassificationData2, BinaryClassificationPrediction>(Transformer);
                    }

                    // Both the engine and the input are cast to the types suffixed 2 so that the
                    // generic Predict call matches. Cases 3 to 10 repeat this pattern with the
                    // type whose suffix equals Count.
                    var predictionEngine2 = _predictionEngine as PredictionEngine<BinaryClassificationData2, BinaryClassificationPrediction>;
                    // The engine's generic Predict takes only BinaryClassificationData2, so data
                    // is cast with as to that type.
                    var data2 = data as BinaryClassificationData2;
                    return predictionEngine2.Predict(data2);
                case 3:
                    if (_predictionEngine == null)
                    {
                        _predictionEngine = _mlContext.Model.CreatePredictionEngine<BinaryClassificationData3, BinaryClassificationPrediction>(Transformer);
                    }

                    var predictionEngine3 = _predictionEngine as PredictionEngine<BinaryClassificationData3, BinaryClassificationPrediction>;
                    var data3 = data as BinaryClassificationData3;
                    return predictionEngine3.Predict(data3);
                case 4:
                    if (_predictionEngine == null)
                    {
                        _predictionEngine = _mlContext.Model.CreatePredictionEngine<BinaryClassificationData4, BinaryClassificationPrediction>(Transformer);
                    }

                    var predictionEngine4 = _predictionEngine as PredictionEngine<BinaryClassificationData4, BinaryClassificationPrediction>;
                    var data4 = data as BinaryClassificationData4;
                    return predictionEngine4.Predict(data4);
                case 5:
                    if (_predictionEngine == null)
                    {
                        _predictionEngine = _mlContext.Model.CreatePredictionEngine<BinaryClassificationData5, BinaryClassificationPrediction>(Transformer);
                    }

                    var predictionEngine5 = _predictionEngine as PredictionEngine<BinaryClassificationData5, BinaryClassificationPrediction>;
                    var data5 = data as BinaryClassificationData5;
                    return predictionEngine5.Predict(data5);
                case 6:
                    if (_predictionEngine == null)
                    {
                        _predictionEngine = _mlContext.Model.CreatePredictionEngine<BinaryClassificationData6, BinaryClassificationPrediction>(Transformer);
                    }

                    var predictionEngine6 = _predictionEngine as PredictionEngine<BinaryClassificationData6, BinaryClassificationPrediction>;
                    var data6 = data as BinaryClassificationData6;
                    return predictionEngine6.Predict(data6);
                case 7:
                    if (_predictionEngine == null)
                    {
                        _predictionEngine = _mlContext.Model.CreatePredictionEngine<BinaryClassificationData7, BinaryClassificationPrediction>(Transformer);
                    }

                    var predictionEngine7 = _predictionEngine as PredictionEngine<BinaryClassificationData7, BinaryClassificationPrediction>;
                    var data7 = data as BinaryClassificationData7;
                    return predictionEngine7.Predict(data7);
                case 8:
                    if (_predictionEngine == null)
                    {
                        _predictionEngine = _mlContext.Model.CreatePredictionEngine<BinaryClassificationData8, BinaryClassificationPrediction>(Transformer);
                    }

                    var predictionEngine8 = _predictionEngine as PredictionEngine<BinaryClassificationData8, BinaryClassificationPrediction>;
                    var data8 = data as BinaryClassificationData8;
                    return predictionEngine8.Predict(data8);
                case 9:
                    if (_predictionEngine == null)
                    {
                        _predictionEngine = _mlContext.Model.CreatePredictionEngine<BinaryClassificationData9, BinaryClassificationPrediction>(Transformer);
                    }

                    var predictionEngine9 = _predictionEngine as PredictionEngine<BinaryClassificationData9, BinaryClassificationPrediction>;
                    var data9 = data as BinaryClassificationData9;
                    return predictionEngine9.Predict(data9);
                case 10:
                    if (_predictionEngine == null)
                    {
                        _predictionEngine = _mlContext.Model.CreatePredictionEngine<BinaryClassificationData10, BinaryClassificationPrediction>(Transformer);
                    }

                    var predictionEngine10 = _predictionEngine as PredictionEngine<BinaryClassificationData10, BinaryClassificationPrediction>;
                    var data10 = data as BinaryClassificationData10;
                    return predictionEngine10.Predict(data10);
                // A Count outside 1 to 10, such as 0, a negative value or 11, has no matching
                // input type and throws. No engine is created in that case.
                default:
                    throw new Exception("The number of properties is not supported.");
            }
        }

        /// <summary>
        /// Holds the PredictionEngine built on the first Predict call. It is typed as object
        /// because its generic input type varies by case and is only known at run time.
        /// </summary>
        private object _predictionEngine { get; set; }

    }
}
