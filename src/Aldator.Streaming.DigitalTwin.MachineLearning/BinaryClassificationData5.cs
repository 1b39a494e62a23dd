/*
 * Five-feature row that adds Prop5, built by GetData from five named properties and reported by
 * GetDataType for six columns.
 */
using System.Collections.Generic;

using Microsoft.ML.Data;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationData5 : BinaryClassificationData4
    {
        [ColumnName("Prop5")]
        public float Prop5 { get; set; }

        /// <summary>
        /// Needs keys 1 to 5, one read per constructor level; Count is overwritten at each level
        /// and ends at 5.
        /// </summary>
        public BinaryClassificationData5(bool label, Dictionary<int, float> properties)
            : base(label, properties)
        {
            Prop5 = properties[5];
            Count = 5;
        }

        public BinaryClassificationData5(bool label, Dictionary<string, float> properties, List<ColumnMapping> mappings)
            : base(label, properties, mappings)
        {
            Prop5 = _map_propertyPosition_value[5];
            Count = 5;
        }
    }
}
