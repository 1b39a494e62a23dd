/*
 * Nine-feature row that adds Prop9, picked for nine named properties or, by GetDataType, for ten
 * columns.
 */
using System.Collections.Generic;

using Microsoft.ML.Data;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationData9 : BinaryClassificationData8
    {
        [ColumnName("Prop9")]
        public float Prop9 { get; set; }

        /// <summary>
        /// Keys 1 to 9 must all be present because each inherited level reads its own key; Count
        /// ends at 9.
        /// </summary>
        public BinaryClassificationData9(bool label, Dictionary<int, float> properties)
            : base(label, properties)
        {
            Prop9 = properties[9];
            Count = 9;
        }

        public BinaryClassificationData9(bool label, Dictionary<string, float> properties, List<ColumnMapping> mappings)
            : base(label, properties, mappings)
        {
            Prop9 = _map_propertyPosition_value[9];
            Count = 9;
        }
    }
}
