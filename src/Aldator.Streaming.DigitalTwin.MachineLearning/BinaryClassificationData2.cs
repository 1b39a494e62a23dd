/*
 * Two-feature row that adds Prop2 to the base Label and Prop1. It is built for three-column files
 * (a label plus two features) and for inputs with two properties.
 */
using System.Collections.Generic;

using Microsoft.ML.Data;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationData2 : BinaryClassificationData
    {
        [ColumnName("Prop2")]
        public float Prop2 { get; set; }

        /// <summary>
        /// The base constructor runs first and sets Prop1 and a Count of 1; key 2 must exist or the
        /// lookup throws.
        /// </summary>
        public BinaryClassificationData2(bool label, Dictionary<int, float> properties)
            : base(label, properties)
        {
            Prop2 = properties[2];
            Count = 2;
        }

        public BinaryClassificationData2(bool label, Dictionary<string, float> properties, List<ColumnMapping> mappings)
            : base(label, properties, mappings)
        {
            Prop2 = _map_propertyPosition_value[2];
            Count = 2;
        }
    }
}
