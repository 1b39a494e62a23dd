/*
 * Four-feature row that adds Prop4; it is the largest type GetDataView loads and is used for
 * five-column files.
 */
using System.Collections.Generic;

using Microsoft.ML.Data;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationData4 : BinaryClassificationData3
    {
        [ColumnName("Prop4")]
        public float Prop4 { get; set; }

        public BinaryClassificationData4(bool label, Dictionary<int, float> properties)
            : base(label, properties)
        {
            Prop4 = properties[4];
            Count = 4;
        }

        /// <summary>
        /// The base name-keyed constructor fills the shared map first, and each level then reads
        /// its own index; this level needs index 4.
        /// </summary>
        public BinaryClassificationData4(bool label, Dictionary<string, float> properties, List<ColumnMapping> mappings)
            : base(label, properties, mappings)
        {
            Prop4 = _map_propertyPosition_value[4];
            Count = 4;
        }
    }
}
