/*
 * Six-feature row that adds Prop6; GetData picks it for six named properties and GetDataType for
 * seven columns.
 */
using System.Collections.Generic;

using Microsoft.ML.Data;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationData6 : BinaryClassificationData5
    {
        [ColumnName("Prop6")]
        public float Prop6 { get; set; }

        public BinaryClassificationData6(bool label, Dictionary<int, float> properties)
            : base(label, properties)
        {
            Prop6 = properties[6];
            Count = 6;
        }

        /// <summary>
        /// Reads index 6 from the map that the base constructor filled from the mappings; without
        /// an InternalIndex of 6 this throws KeyNotFoundException.
        /// </summary>
        public BinaryClassificationData6(bool label, Dictionary<string, float> properties, List<ColumnMapping> mappings)
            : base(label, properties, mappings)
        {
            Prop6 = _map_propertyPosition_value[6];
            Count = 6;
        }
    }
}
