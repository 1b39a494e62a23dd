/*
 * Ten-feature row that adds Prop10, the widest type. GetData returns null for more than ten
 * properties, and GetDataType maps eleven columns to this type.
 */
using System.Collections.Generic;

using Microsoft.ML.Data;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationData10 : BinaryClassificationData9
    {
        [ColumnName("Prop10")]
        public float Prop10 { get; set; }

        /// <summary>
        /// Each level from Prop1 to Prop10 reads its own key, so all ten keys must be present;
        /// Count ends at 10.
        /// </summary>
        public BinaryClassificationData10(bool label, Dictionary<int, float> properties)
            : base(label, properties)
        {
            Prop10 = properties[10];
            Count = 10;
        }

        public BinaryClassificationData10(bool label, Dictionary<string, float> properties, List<ColumnMapping> mappings)
            : base(label, properties, mappings)
        {
            Prop10 = _map_propertyPosition_value[10];
            Count = 10;
        }
    }
}
