/*
 * Defines the input row shape for ML.NET binary classification: a boolean Label plus float feature
 * columns, with subclasses adding Prop2 through Prop10 so that there is one type per feature
 * count. Rows are built either from a name-keyed property dictionary matched against ColumnMapping
 * entries, or from a CSV file read line by line. The CSV rows are then handed to
 * LoadFromEnumerable as the subclass that matches the column count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Microsoft.ML;
using Microsoft.ML.Data;
using Aldator.Streaming.RulesEngine.Common.MachineLearning;

namespace Aldator.Streaming.DigitalTwin.MachineLearning
{
    public class BinaryClassificationData
    {
        /// <summary>
        /// The training pipeline concatenates Prop1 to PropN into Features, and the trainers read
        /// Label by its default name.
        /// </summary>
        [ColumnName("Label")]
        public bool Label { get; set; }

        [ColumnName("Prop1")]
        public float Prop1 { get; set; }

        /// <summary>
        /// Number of feature properties; each constructor level overwrites it, so a
        /// BinaryClassificationData4 ends with 4.
        /// </summary>
        public int Count
        {
            get;
            protected set;
        }

        /// <summary>
        /// Feature values keyed by ColumnMapping.InternalIndex; filled only by the name-keyed
        /// constructor and read by each subclass level for its own PropN.
        /// </summary>
        protected Dictionary<int, float> _map_propertyPosition_value = new Dictionary<int, float>();

        public BinaryClassificationData()
        {
            Label = false;
            Prop1 = 0.0f;
            Count = 1;
        }

        /// <summary>
        /// Names are matched to mappings case-insensitively, and names with no mapping are skipped.
        /// Two names mapping to the same InternalIndex make Add throw, and index 1 must exist or
        /// the Prop1 lookup throws KeyNotFoundException.
        /// </summary>
        public BinaryClassificationData(bool label, Dictionary<string, float> properties, List<ColumnMapping> mappings)
        {
            foreach (var prop in properties)
            {
                ColumnMapping mapping = mappings.FirstOrDefault(
                    m => string.Compare(m.ColumnName, prop.Key, true) == 0);
                if (mapping != null)
                    _map_propertyPosition_value.Add(mapping.InternalIndex, prop.Value);
            }

            Label = label;
            Prop1 = _map_propertyPosition_value[1];
            Count = 1;
        }

        /// <summary>
        /// Keys are feature positions starting at 1; the dictionary is only read, not kept.
        /// </summary>
        public BinaryClassificationData(bool label, Dictionary<int, float> properties)
        {
            Label = label;
            Prop1 = properties[1];
            Count = 1;
        }

        /// <summary>
        /// The property count excludes the label, so 3 properties give BinaryClassificationData3.
        /// Label is fixed to false, and counts of 0, 1 or above 10 return null.
        /// </summary>
        public static BinaryClassificationData GetData(Dictionary<string, float> properties, List<ColumnMapping> columnMappings)
        {
            switch (properties.Count)
            {
                case 2:
                    return new BinaryClassificationData2(false, properties, columnMappings);
                case 3:
                    return new BinaryClassificationData3(false, properties, columnMappings);
                case 4:
                    return new BinaryClassificationData4(false, properties, columnMappings);
                case 5:
                    return new BinaryClassificationData5(false, properties, columnMappings);
                case 6:
                    return new BinaryClassificationData6(false, properties, columnMappings);
                case 7:
                    return new BinaryClassificationData7(false, properties, columnMappings);
                case 8:
                    return new BinaryClassificationData8(false, properties, columnMappings);
                case 9:
                    return new BinaryClassificationData9(false, properties, columnMappings);
                case 10:
                    return new BinaryClassificationData10(false, properties, columnMappings);
                default:
                    return null;
            }
        }

        /// <summary>
        /// numberOfColumns includes the label, so 4 columns give three features and
        /// BinaryClassificationData3 rows. Only 2 to 5 columns are loaded; any other count reads
        /// the whole file first and then throws.
        /// </summary>
        public static IDataView GetDataView(MLContext mlContext, uint numberOfColumns, string path,
            List<ColumnMapping> columnMappings)
        {
            List<BinaryClassificationData> dataPoints = GetDataPoints(path, numberOfColumns, columnMappings);

            switch (numberOfColumns)
            {
                case 2:
                    return mlContext.Data.LoadFromEnumerable(dataPoints);
                case 3:
                    // The as casts match because GetDataModelFromTokens builds the same subclass
                    // for the same token count, and the typed list gives LoadFromEnumerable a
                    // schema with every PropN.
                    return mlContext.Data.LoadFromEnumerable(dataPoints.Select(d => d as BinaryClassificationData2).ToList());
                case 4:
                    return mlContext.Data.LoadFromEnumerable(dataPoints.Select(d => d as BinaryClassificationData3).ToList());
                case 5:
                    return mlContext.Data.LoadFromEnumerable(dataPoints.Select(d => d as BinaryClassificationData4).ToList());
            }

            throw new Exception("Not supported");
        }

        /// <summary>
        /// Reads a comma-split CSV, with or without a header row; every row must have exactly
        /// numberOfColumns fields or the whole load throws.
        /// </summary>
        private static List<BinaryClassificationData> GetDataPoints(string path, uint numberOfColumns, List<ColumnMapping> columnMappings)
        {
            var dataPoints = new List<BinaryClassificationData>();

            using (var reader = new StreamReader(path))
            {
                // The first line is a header, and skipped, only when its label field is not a
                // boolean: the wizard also trains on files without headers.
                var line = reader.ReadLine();
                ColumnMapping labelMapping = columnMappings.FirstOrDefault(
                    m => string.Compare(m.ColumnName, nameof(Label), true) == 0);
                // A label position past the end of the first line yields null, which TryParse
                // rejects, so that line counts as a header. With no Label mapping the first line
                // is always skipped, and an empty file returns an empty list.
                if (line != null && (labelMapping == null ||
                    !bool.TryParse(line.Split(',').ElementAtOrDefault(labelMapping.ColumnPositionInFile), out _)))
                {
                    line = reader.ReadLine();
                }

                while (line != null)
                {
                    // Plain comma split with no quote handling, so a quoted value holding a comma
                    // adds a token and fails the count check.
                    var tokens = line.Split(',');

                    if (tokens.Length != numberOfColumns)
                        throw new Exception("Invalid data: '" + line + "'");

                    var model = GetDataModelFromTokens(tokens, columnMappings);
                    dataPoints.Add(model);
                    line = reader.ReadLine();
                }
            }

            return dataPoints;
        }

        private static BinaryClassificationData GetDataModelFromTokens(string[] tokens, List<ColumnMapping> columnMappings)
        {
            // Each token needs its own mapping, so the mapping list must also hold numberOfColumns
            // entries.
            if (tokens.Length != columnMappings.Count)
                throw new Exception("Mismatching number of columns and tokens.");

            ColumnMapping labelMapping = columnMappings.FirstOrDefault(
                m => string.Compare(m.ColumnName, nameof(Label), true) == 0);
            if (labelMapping != null)
            {
                // Convert.ToBoolean accepts only true or false text in any letter case; "1" or
                // "yes" throws FormatException and stops the load.
                var label = Convert.ToBoolean(tokens[labelMapping.ColumnPositionInFile]);

                Dictionary<int, float> propertyMap = new Dictionary<int, float>();
                // Four mappings give keys 1, 2 and 3; a missing index is skipped, and the
                // constructor's lookup for that key then throws.
                for (int prop = 1; prop < columnMappings.Count; ++prop)
                {
                    ColumnMapping mapping = columnMappings.FirstOrDefault(m => m.InternalIndex == prop);
                    if (mapping != null)
                    {
                        // Parsed with the invariant culture, so values read the same in every
                        // locale.
                        var propValue = Convert.ToSingle(tokens[mapping.ColumnPositionInFile], CultureInfo.InvariantCulture);
                        propertyMap.Add(prop, propValue);
                    }
                }

                // A token count of 2, or one above 5, falls to the base type carrying only Prop1.
                switch (tokens.Length)
                {
                    case 3:
                        return new BinaryClassificationData2(label, propertyMap);
                    case 4:
                        return new BinaryClassificationData3(label, propertyMap);
                    case 5:
                        return new BinaryClassificationData4(label, propertyMap);
                    default:
                        return new BinaryClassificationData(label, propertyMap);
                }
            }

            // With no mapping named Label the row is null, and it is added to the list as it is.
            return null;
        }
    }
}
