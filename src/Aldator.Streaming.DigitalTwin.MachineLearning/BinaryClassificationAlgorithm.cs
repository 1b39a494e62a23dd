namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    /// <summary>
    /// Binary classification training algorithms. More info: 
    /// https://docs.microsoft.com/en-us/dotnet/api/microsoft.ml.standard.binaryclassification?view=ml-dotnet
    /// Note that while this model can support many more algorithms, this list is limited at the moment.
    /// </summary>
    public enum BinaryClassificationAlgorithm
    {
        /// <summary>
        /// The list covers only the trainers exposed for selection; adding a member needs matching
        /// support wherever the choice is turned into a trainer.
        /// </summary>
        AveragedPerceptron,
        FastForest,
        FastTree,
        LbfgsLogisticRegression,
        LightGbm,
        LinearSvm,
        SdcaLogisticRegression,
        SgdCalibrated,
        SymbolicSgdLogisticRegression,
        /// <summary>
        /// Members have implicit values 0 to 9 in declaration order, so reordering changes any
        /// stored numeric value.
        /// </summary>
        FieldAwareFactorizationMachine
    }
}
