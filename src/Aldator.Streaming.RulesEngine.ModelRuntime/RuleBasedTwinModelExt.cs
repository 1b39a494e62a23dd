/*
 * Extension methods that run per-property and per-collection anomaly detection on a rule-based
 * twin. CaptureDataPoints appends numeric instance-property and incoming-message values to
 * per-property series in AnomalyDetectionDataPoints. Message values are stored under
 * "Incoming.<name>". CheckForDataSpikes and CheckForTrendChanges then run each property's detector
 * over those series, so capture has to happen first. DetectAnomaliesForDataCollections builds a
 * feature vector for each data collection, runs that collection's classification model, and passes
 * any positive result to ReportAnomaly. ReportAnomaly files each anomaly into the model's
 * change-point, current or accumulated collections by its type and its collection's interval.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Aldator.Streaming.DigitalTwin.Common;
using Aldator.Streaming.DigitalTwin.MachineLearning;
using Aldator.Streaming.RulesEngine.Common;
using Aldator.Streaming.RulesEngine.Common.DataModel;

namespace Aldator.Streaming.RulesEngine.ModelRuntime
{
    public static class RuleBasedTwinModelExt
    {
        /// <summary>
        /// A property is checked only if spike detection is enabled and it has both a detector and
        /// a captured series; otherwise it is skipped without error. The result is keyed by
        /// property name and is empty when nothing is found.
        /// </summary>
        public static Dictionary<string, AnomalyDetails> CheckForDataSpikes(
               this RuleBasedTwinModel model)
        {
            Dictionary<string, AnomalyDetails> retVal =
                new Dictionary<string, AnomalyDetails>();

            foreach ( var kvp in model.PropertyAnomalyDetectionDefinitions.Where( (d) => d.Value.SpikeDetectionEnabled ) )
            {
                var propertyName = kvp.Key;
                if (model.AnomalyDetectors.ContainsKey(propertyName) &&
                    model.AnomalyDetectionDataPoints.ContainsKey(propertyName))
                {
                    AnomalyDetectorAction anomalyAction = new AnomalyDetectorAction();

                    var anomaly = anomalyAction.DetectSpike(
                        model.AnomalyDetectors[propertyName],
                        model.AnomalyDetectionDataPoints[propertyName].Items);

                    if (anomaly != null)
                    {
                        // Each property gets a fresh AnomalyDetectorAction, and only a non-null
                        // result makes an entry.
                        retVal[propertyName] = anomaly;
                    }
                }
            }

            return retVal;
        }

		/// <summary>
		/// Nothing is returned here. The detector receives the whole model, so any trend result is
		/// left to DetectTrendChange.
		/// </summary>
		public static void CheckForTrendChanges(
			this RuleBasedTwinModel model)
		{
			foreach ( var kvp in model.PropertyAnomalyDetectionDefinitions.Where( (d) => d.Value.TrendDetectionEnabled ) )
			{
				var propertyName = kvp.Key;
				if (model.AnomalyDetectors.ContainsKey(propertyName) &&
					model.AnomalyDetectionDataPoints.ContainsKey(propertyName))
				{
					// The throttling frequency (seconds) is passed on to the detector.
					model.AnomalyDetectors[propertyName].TrendThrottlingInSeconds = (int)kvp.Value.TrendThrottlingFrequency;

					// The throttling value is written to the detector before every call, so a
					// changed definition takes effect on the next check.
					model.AnomalyDetectors[propertyName].DetectTrendChange(model);
				}
			}
		}


        /// <summary>
        /// For the digital twin instanec, checks all data collections to see if an anomaly has been found
        /// </summary>
        /// <param name="model">Digital twin instance</param>
        /// <returns>Anomaly if found</returns>
        public static List<AnomalyDetails> DetectAnomaliesForDataCollections( this RuleBasedTwinModel model, RuleBasedTwinMessage message)
        {
            // Anomalies are stamped with the message's origination time rather than the processing
            // time.
            var currentTime = message.OriginationTimestamp;

            foreach ( var kvp in model.DataCollectionAnomalyDetectionDefinitions )
            {
                // A collection that has an anomaly definition but no matching data collection
                // definition is skipped.
                var dataCollection = model.DataCollectionDefinitions.ContainsKey(kvp.Key) ?
                    model.DataCollectionDefinitions[kvp.Key] :
                    null;

                if (dataCollection != null)
                {
                    Dictionary<string, float> featureVector = new Dictionary<string, float>();
                    foreach ( var propertyName in dataCollection.PropertiesToTrack )
                    {
                        // Only a name that starts with "Incoming." and contains the marker nowhere
                        // else yields one segment shorter than the name. For example,
                        // "Incoming.Temp" gives ["Temp"] and is read from the message. "Temp"
                        // gives ["Temp"] at full length and is read from the instance properties.
                        var propertyNameSegments =
                            propertyName.Split(
                                new string[] { "Incoming." },
                                StringSplitOptions.RemoveEmptyEntries);

                        float data;
                        if (propertyNameSegments.Length == 1 &&
                            propertyNameSegments[0].Length != propertyName.Length)
                        {
                            if (message.Properties.ContainsKey(propertyNameSegments[0]) )
                            {
                                data = Convert.ToSingle( message.Properties[propertyNameSegments[0]].Value);
                            }
                            else
                            {
                                // A missing property throws, which aborts the check for every
                                // remaining collection, not just this one.
                                throw new Exception($"Unable to retrieve property {propertyName} in message properties");
                            }
                        }
                        else
                        {
                            if (model.InstanceProperties.ContainsKey(propertyName) )
                            {
                                data = Convert.ToSingle( model.InstanceProperties[propertyName].Value);
                            }
                            else
                            {
                                throw new Exception($"Unable to retrieve property {propertyName} in instance properties");
                            }
                        }

                        // Keys keep the name exactly as written in PropertiesToTrack, prefix
                        // included. A name listed twice makes Add throw.
                        featureVector.Add( propertyName, data);
                    }

                    if (featureVector.Count == dataCollection.PropertiesToTrack.Count)
                    {
                        // Column mappings from the collection's anomaly definition translate the
                        // feature vector into the model's input.
                        var modelInput = BinaryClassificationData.GetData(featureVector, kvp.Value.ColumnMappings);

                        // Models come from a static dictionary on RuleBasedTwinMessageProcessor,
                        // keyed by collection name. Without a model no prediction runs, and a true
                        // Label counts as an anomaly.
                        if (RuleBasedTwinMessageProcessor.DataCollectionAnomalyDetectionModels.ContainsKey( dataCollection.Name) &&
                            RuleBasedTwinMessageProcessor.DataCollectionAnomalyDetectionModels[dataCollection.Name].Predict(modelInput).Label)
                        {
                            // This produces, for example, "Incoming.Temp:21.5,Pressure:3" in the
                            // details text.
                            var featureVectorStr = string.Join(",",
                                featureVector.Select((feature) =>
                                {
                                    return $"{feature.Key}:{feature.Value}";
                                }));

                            // PropertyName carries the collection name because ReportAnomaly uses
                            // it to find the collection's definition. Value is 0 because a
                            // collection has no single value.
                            var reportedAnomaly =
                                new AnomalyDetails()
                                {
                                    PropertyName = dataCollection.Name,
                                    Type = AnomalyType.DataCollection,
                                    Timestamp = currentTime,
                                    Value = 0,
                                    Details = $"For data collection {dataCollection.Name}, possible anomaly detected on {currentTime.ToString("G")}: {featureVectorStr}"
                                };

                            model.ReportAnomaly(reportedAnomaly);
                        }
                    }
                }
            }

            // The list returned comes from GetDataCollectionAnomalies, not from the anomalies
            // found in this call alone.
            return  model.GetDataCollectionAnomalies();
        }

        /// <summary>
        /// The timestamp is converted to UTC before it is stored. If the model has no property
        /// anomaly definitions, nothing is captured at all, including incoming message values.
        /// </summary>
        public static void CaptureDataPoints(
            this RuleBasedTwinModel model,
            DateTimeOffset timestamp,
            RuleBasedTwinMessage message)
        {
            var dataPointTimeStamp = timestamp.UtcDateTime;
            if (model.PropertyAnomalyDetectionDefinitions.Count > 0) // no anomaly definitions == nothing to capture
            {
                var instancePropertiesToCapture =
                    model.InstanceProperties.Where( kvp =>
                    {
                        return model.PropertyAnomalyDetectionDefinitions.ContainsKey(kvp.Key);
                    });

                // The Where query is lazy: Count() enumerates it once, and the foreach enumerates
                // it again.
                if ( instancePropertiesToCapture != null && instancePropertiesToCapture.Count() > 0)
                {
                    foreach ( var kvp in instancePropertiesToCapture)
                    {
                        // Only Number properties are recorded, since each value is converted to
                        // float.
                        if ( kvp.Value.Type == ModelPropertyType.Number &&
                             model.PropertyAnomalyDetectionDefinitions.ContainsKey( kvp.Key))
                        {
                            var definition = model.PropertyAnomalyDetectionDefinitions[kvp.Key];

                            var dataPointValue = Convert.ToSingle( kvp.Value.Value);

                            // A series is created on the first value, or when a null entry is
                            // stored, with the definition's Size. An existing series keeps the
                            // size it was created with.
                            if (!model.AnomalyDetectionDataPoints.ContainsKey( kvp.Key))
                            {
                                model.AnomalyDetectionDataPoints.Add( kvp.Key, new ManagedList<AnomalyDetectionDataPoint>(definition.Size));
                            }
                            else if (model.AnomalyDetectionDataPoints[kvp.Key] == null)
                            {
                                model.AnomalyDetectionDataPoints[kvp.Key] = new ManagedList<AnomalyDetectionDataPoint>(definition.Size);
                            }

                            model.AnomalyDetectionDataPoints[kvp.Key]
                                .AddItem( new AnomalyDetectionDataPoint() { Data = dataPointValue, TimeStamp = dataPointTimeStamp} );
                        }
                    }
                }

                // carry over non-instance properties
                var incomingMessageProperties = model.ModelDefinition?.MessageProperties?.Incoming;
                // Message values go under "Incoming.<name>" so they can't collide with instance
                // property names. This is also the prefix DetectAnomaliesForDataCollections
                // recognises.
                if (incomingMessageProperties != null && incomingMessageProperties.Count() > 0)
                {
                    foreach (var incomingProperty in incomingMessageProperties) // for each property in the definition
                    {
                        if (incomingProperty.Type == ModelPropertyType.Number) // for spike detection now, only support floats
                        {
                            var propertyName = $"Incoming.{incomingProperty.Name}";
                            // The definition is found with a case-insensitive name match in the
                            // model definition's list, not in the model's
                            // PropertyAnomalyDetectionDefinitions dictionary.
                            var incomingPropertyAnomalyDefinition =
                                model.ModelDefinition.PropertyAnomalyDetectionDefinitions.FirstOrDefault( (d) =>
                                {
                                    return string.Compare( propertyName, d.PropertyName, true) == 0;
                                });

                            if ( incomingPropertyAnomalyDefinition != null)
                            {
                                ModelPropertyObject messageProperty =
                                    message.Properties.ContainsKey(incomingProperty.Name) ? message.Properties[incomingProperty.Name] : null;

                                // If a message lacks a defined property, nothing is recorded for
                                // it on that message.
                                if ( messageProperty != null)
                                {
                                    var dataPointValue = Convert.ToSingle( messageProperty.Value);

                                    if ( !model.AnomalyDetectionDataPoints.ContainsKey(propertyName))
                                    {
                                        model.AnomalyDetectionDataPoints.Add(
                                            propertyName,
                                            new ManagedList<AnomalyDetectionDataPoint>(incomingPropertyAnomalyDefinition.Size));
                                    }
                                    else if (model.AnomalyDetectionDataPoints[propertyName] == null)
                                    {
                                        model.AnomalyDetectionDataPoints[propertyName] = new ManagedList<AnomalyDetectionDataPoint>(incomingPropertyAnomalyDefinition.Size);
                                    }

                                    model.AnomalyDetectionDataPoints[propertyName]
                                        .AddItem(new AnomalyDetectionDataPoint() { Data = dataPointValue, TimeStamp = dataPointTimeStamp });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Change points go to CurrentChangePoints. A data collection anomaly goes to the current
        /// list when its collection's IntervalInSeconds is 0, and otherwise into a per-collection
        /// bag. Any other type, or an unknown collection, is dropped.
        /// </summary>
        public static void ReportAnomaly(
            this RuleBasedTwinModel model,
            AnomalyDetails anomaly)
        {
            if ( anomaly.Type == AnomalyType.ChangePoint )
            {
                model.CurrentChangePoints.Add(anomaly);
            }
            else if ( anomaly.Type == AnomalyType.DataCollection)
            {
                var dataCollectionName = anomaly.PropertyName;
                if (model.DataCollectionAnomalyDetectionDefinitions.ContainsKey(dataCollectionName))
                {
                    if (model.DataCollectionAnomalyDetectionDefinitions[dataCollectionName].IntervalInSeconds == 0)
                    {
                        model.CurrentDataCollectionAnomalies.Add(anomaly);
                    }
                    else
                    {
                        if (!model.AllDataCollectionAnomalies.ContainsKey(dataCollectionName))
                        {
                            // The bag is created on the first anomaly for that collection and
                            // collects all later ones.
                            model.AllDataCollectionAnomalies[anomaly.PropertyName] = new ConcurrentBag<AnomalyDetails>();
                        }
                        model.AllDataCollectionAnomalies[anomaly.PropertyName].Add(anomaly);
                    }
                }
            }
        }
    }    
}
