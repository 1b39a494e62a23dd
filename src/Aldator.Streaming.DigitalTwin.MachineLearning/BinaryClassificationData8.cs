/*
 * Eight-feature row that adds Prop8; GetData builds it from eight properties and GetDataType names
 * it for nine columns.
 */
using System.Collections.Generic;

using Microsoft.ML.Data;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationData8 : BinaryClassificationData7
    {
        [ColumnName("Prop8")]
        public float Prop8 { get; set; }

        public BinaryClassificationData8(bool label, Dictionary<int, float> properties)
            : base(label, properties)
        {
            Prop8 = properties[8];
            Count = 8;
        }

        /// <summary>
        /// Names are matched to mappings in the base constructor; this level needs only the map
        /// entry with an InternalIndex of 8.
        /// </summary>
        public BinaryClassificationData8(bool label, Dictionary<string, float> properties, List<ColumnMapping> mappings)
            : base(label, properties, mappings)
        {
            Prop8 = _map_propertyPosition_value[8];
            Count = 8;
        }
    }
}
