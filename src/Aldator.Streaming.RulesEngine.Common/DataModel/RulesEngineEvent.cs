/*
 * Models one incoming event: a timestamp plus a name-keyed set of ModelPropertyObject values. It
 * supports two serialisation routes. Json.NET uses the eventTimeStamp and properties names.
 * ISerializable flattens the event into SerializationInfo, with the timestamp stored under
 * "EventTimeStamp" and one entry per property holding only its Value text. Reading back through
 * the ISerializable route restores every property as NotDefined, so type information does not
 * survive that round trip.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Aldator.Streaming.RulesEngine.Common;
using System.Runtime.Serialization;
using System.Globalization;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    [JsonObject]
    public class RulesEngineEvent : ISerializable
    {
        /// <summary> 
        /// Event timestamp (the one at which this specific event occurred on the source)
        /// </summary>
        [JsonProperty(PropertyName = "eventTimeStamp")]
        public DateTime EventTimeStamp { get; set; }

        [JsonProperty(PropertyName = "properties")]
        public Dictionary<string, ModelPropertyObject> Properties { get; set; }

        public RulesEngineEvent()
        {
            Properties = new Dictionary<string, ModelPropertyObject>();
            // DateTimeOffset.MinValue.UtcDateTime is DateTime.MinValue with Kind set to Utc.
            EventTimeStamp = DateTimeOffset.MinValue.UtcDateTime;
        }

        public RulesEngineEvent(DateTime creationTime)
        {
            EventTimeStamp = creationTime;
            Properties = new Dictionary<string, ModelPropertyObject>();
        }

        /// <summary>
        /// Deserialization constructor 
        /// </summary>
        /// <param name="info"> serialization info </param>
        /// <param name="context"> streaming context </param>
        private RulesEngineEvent(SerializationInfo info, StreamingContext context)
        {
            // This constructor does not chain to the others, so DeserializeObject must create
            // Properties and set the timestamp itself.
            DeserializeObject(info);
        }
            
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            SerializeObject(info);
        }

        /// <summary>
        /// Serialize instance
        /// </summary>
        /// <param name="info">the serialization info</param>
        private void SerializeObject(SerializationInfo info)
        {
            // The timestamp is written first. AddValue rejects duplicate names, so a property
            // whose key is exactly "EventTimeStamp" would make serialisation throw.
            info.AddValue("EventTimeStamp", EventTimeStamp);
            foreach (var prop in Properties)
            {
                // Only the Value text is written; the property Type is not stored.
                info.AddValue(prop.Key, Newtonsoft.Json.Linq.JToken.FromObject(prop.Value.Value));
            }
        }

        /// <summary>
        /// Deserialize dictionary
        /// </summary>
        /// <param name="info"> serialization info</param>
        private void DeserializeObject(SerializationInfo info)
        {
            Properties = new Dictionary<string, ModelPropertyObject>();
            // The stored timestamp may come back as a DateTime or as text, depending on the
            // formatter. Text is parsed with the invariant culture and RoundtripKind, which keeps
            // a trailing Z or offset as a UTC or local Kind. If neither case succeeds,
            // EventTimeStamp keeps default(DateTime).
            var timestampValue = info.GetValue("EventTimeStamp", typeof(object));
            if (timestampValue is DateTime timestampDatetime)
                EventTimeStamp = timestampDatetime;
            else if (DateTime.TryParse(Convert.ToString(timestampValue, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var timestampParsed))
                EventTimeStamp = timestampParsed;
            SerializationInfoEnumerator sie = info.GetEnumerator();
            while (sie.MoveNext())
            {
                // Skips the timestamp entry without regard to case. Every other entry becomes a
                // NotDefined property built from the entry value's ToString(), which requires a
                // non-null value.
                if(sie.Name.ToLower() != "EventTimeStamp".ToLower())
                    Properties.Add(sie.Name, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.NotDefined, sie.Value));
            }
        }
    }
}
