/*
 * Maps each value of the BinaryClassificationAlgorithm enum to an ML.NET binary-classification
 * trainer. GetAvailableAlgorithms supplies the full list that the experiment manager narrows by
 * exclusions, and GetTrainer turns one chosen value into an estimator that BuildAndTrain appends
 * after its feature concatenation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.ML;
using Microsoft.ML.Trainers;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationAlgorithms
    {
        /// <summary>
        /// Lists every enum value in declaration order, so a value added to the enum becomes a
        /// training candidate at once; GetTrainer then needs a matching case for it.
        /// </summary>
        public static List<BinaryClassificationAlgorithm> GetAvailableAlgorithms()
        {
            return Enum.GetValues(typeof(BinaryClassificationAlgorithm))
                .Cast<BinaryClassificationAlgorithm>().ToList();
        }

        /// <summary>
        /// A fresh MLContext is built on each call, so the returned estimator comes from a
        /// different context than the experiment pipeline it is appended to.
        /// </summary>
        public static IEstimator<ITransformer> GetTrainer(BinaryClassificationAlgorithm algorithm)
        {
            var mlc = new MLContext();
            switch (algorithm)
            {
                case BinaryClassificationAlgorithm.AveragedPerceptron:
                    // Only this trainer names its columns; the others use ML.NET's default Label
                    // and Features columns, which are the same names.
                    return mlc.BinaryClassification.Trainers.AveragedPerceptron("Label", "Features");
                case BinaryClassificationAlgorithm.FastForest:
                    return mlc.BinaryClassification.Trainers.FastForest();
                case BinaryClassificationAlgorithm.FastTree:
                    return mlc.BinaryClassification.Trainers.FastTree();
                case BinaryClassificationAlgorithm.LbfgsLogisticRegression:
                    return mlc.BinaryClassification.Trainers.LbfgsLogisticRegression();
                case BinaryClassificationAlgorithm.LightGbm:
                    return mlc.BinaryClassification.Trainers.LightGbm();
                case BinaryClassificationAlgorithm.LinearSvm:
                    return mlc.BinaryClassification.Trainers.LinearSvm();
                case BinaryClassificationAlgorithm.SdcaLogisticRegression:
                    return mlc.BinaryClassification.Trainers.SdcaLogisticRegression();
                case BinaryClassificationAlgorithm.SgdCalibrated:
                    return mlc.BinaryClassification.Trainers.SgdCalibrated();
                case BinaryClassificationAlgorithm.SymbolicSgdLogisticRegression:
                    return mlc.BinaryClassification.Trainers.SymbolicSgdLogisticRegression();
                case BinaryClassificationAlgorithm.FieldAwareFactorizationMachine:
                    return mlc.BinaryClassification.Trainers.FieldAwareFactorizationMachine();
                default:
                    // Reached by any enum value without a case, including integers cast to the
                    // enum.
                    throw new Exception("Not supported");
            }
        }
    }
}
