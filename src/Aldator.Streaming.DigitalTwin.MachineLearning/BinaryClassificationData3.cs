/*
 * Three-feature row that extends BinaryClassificationData2 with Prop3; GetDataView uses it for
 * four-column files.
 */
using System.Collections.Generic;

using Microsoft.ML.Data;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationData3 : BinaryClassificationData2
    {
        [ColumnName("Prop3")]
        public float Prop3 { get; set; }

        /// <summary>
        /// Chains through BinaryClassificationData2 and the base type, so keys 1 to 3 must all be
        /// present; Count ends as 3.
        /// </summary>
        public BinaryClassificationData3(bool label, Dictionary<int, float> properties)
            : base(label, properties)
        {
            Prop3 = properties[3];
            Count = 3;
        }

        public BinaryClassificationData3(bool label, Dictionary<string, float> properties, List<ColumnMapping> mappings)
            : base(label, properties, mappings)
        {
            Prop3 = _map_propertyPosition_value[3];
            Count = 3;
        }
    }
}
