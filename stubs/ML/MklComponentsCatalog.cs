// Stands in for the SymbolicSgdLogisticRegression trainer extension of the package
// Microsoft.ML.Mkl.Components, which no registry serves here. It hands on to the served
// SgdCalibrated trainer, which also trains a calibrated logistic regression by stochastic
// gradient descent.
using Microsoft.ML.Trainers;

namespace Microsoft.ML
{
    /// <summary>
    /// The SymbolicSgdLogisticRegression trainer extension.
    /// </summary>
    public static class MklComponentsCatalog
    {
        /// <summary>
        /// Creates a logistic regression trainer trained by stochastic gradient descent on the
        /// "Label" and "Features" columns.
        /// </summary>
        public static SgdCalibratedTrainer SymbolicSgdLogisticRegression(this BinaryClassificationCatalog.BinaryClassificationTrainers catalog)
        {
            return catalog.SgdCalibrated();
        }
    }
}
