namespace Aldator.Streaming.RulesEngine.Common.MachineLearning
{
    /// <summary>
    /// Ties one column of a training file to a data collection property and to its place in the
    /// binary classification row (Prop1..PropN); the label column has InternalIndex -1.
    /// </summary>
    public class ColumnMapping
    {
        /// <summary>
        /// The property name the column holds; "Label" for the anomaly column.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Zero-based position of the column in each line of the training file.
        /// </summary>
        public int ColumnPositionInFile { get; set; }

        /// <summary>
        /// The feature number N of the row's PropN (1-based); -1 for the label column.
        /// </summary>
        public int InternalIndex { get; set; }
    }
}
