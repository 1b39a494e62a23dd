/*
 * Seven-feature row that adds Prop7; it is chosen for seven named properties or, by GetDataType,
 * for eight columns.
 */
using System.Collections.Generic;

using Microsoft.ML.Data;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationData7 : BinaryClassificationData6
    {
        [ColumnName("Prop7")]
        public float Prop7 { get; set; }

        /// <summary>
        /// Six inherited constructors run before key 7 is read, so keys 1 to 7 are all required,
        /// and Count ends at 7.
        /// </summary>
        public BinaryClassificationData7(bool label, Dictionary<int, float> properties)
            : base(label, properties)
        {
            Prop7 = properties[7];
            Count = 7;
        }

        public BinaryClassificationData7(bool label, Dictionary<string, float> properties, List<ColumnMapping> mappings)
            : base(label, properties, mappings)
        {
            Prop7 = _map_propertyPosition_value[7];
            Count = 7;
        }
    }
}
