/*
 * Carries one message's timestamp and named property values, and converts it to and from a
 * SerializationInfo. Properties are either pre-created from a model's incoming property
 * definitions, or added as a single sentinel entry that marks an initialization message.
 * Serialization writes the timestamp plus each property's Value under the property's key.
 * Deserialization turns every other entry back into a property of type NotDefined, so the original
 * property types are not restored.
 */
using Newtonsoft.Json.Linq;
using Aldator.Streaming.RulesEngine.Common.DataModel;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Aldator.Streaming.RulesEngine.ModelRuntime
{
    [Serializable]
    public class RuleBasedTwinMessage : ISerializable
    {
        public DateTimeOffset OriginationTimestamp { get; set; }
        public Dictionary<string, ModelPropertyObject> Properties { get; set; } = new Dictionary<string, ModelPropertyObject>();
        public RuleBasedTwinMessage()
        {
            // The parameterless constructor stamps the message with the current local time; the
            // others take the timestamp from the caller.
            this.OriginationTimestamp = DateTimeOffset.Now;
        }

        public RuleBasedTwinMessage(DateTimeOffset originationTimeStamp)
        {
            this.OriginationTimestamp = originationTimeStamp;
        }

        public RuleBasedTwinMessage(RulesEngineModel model, DateTimeOffset originationTimeStamp, bool initProperties = true)
        {
            this.Properties = new Dictionary<string, ModelPropertyObject>();
            this.OriginationTimestamp = originationTimeStamp;

            // With initProperties false the message starts with an empty property map; with true,
            // a null model throws.
            if(initProperties)
            {
               this.InitProperties(model);
            }
        }

        const string _initializationMessage = "__AldaTor_Initialization_Message_Internal__";

        public RuleBasedTwinMessage(DateTimeOffset originationTimeStamp, bool initMessage)
        {
            this.OriginationTimestamp = originationTimeStamp;

            if(initMessage)
            {
                // Detection rests only on the key being present; IsInitializationMessage never
                // checks the stored value True.
                this.Properties.Add(_initializationMessage, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.NotDefined));
                this.Properties[_initializationMessage].Value = true.ToString();
            }
        }

        public bool IsInitializationMessage()
        {
            return this.Properties.ContainsKey(_initializationMessage);
        }

        #region ISerializable
        protected RuleBasedTwinMessage(SerializationInfo info, StreamingContext context)
        {
            // Properties already holds an empty dictionary from its initializer here, which
            // DeserializeObject fills.
            DeserializeObject(info);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if(info == null)
            {
                throw new ArgumentNullException("info");
            }
            this.SerializeObject(info);
        }

        internal void SerializeObject(SerializationInfo info)
        {
            info.AddValue("OriginationTimestamp", JToken.FromObject(this.OriginationTimestamp));
            foreach (KeyValuePair<string, ModelPropertyObject> p in this.Properties)
            {
                info.AddValue(p.Key, JToken.FromObject(p.Value.Value));
            }
        }

        internal void DeserializeObject(SerializationInfo info)
        {
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if(enumerator.Name == "OriginationTimestamp")
                {
                    // A timestamp that cannot be parsed falls back to DateTimeOffset.MinValue
                    // instead of throwing.
                    if (DateTimeOffset.TryParse(enumerator.Value.ToString(), out DateTimeOffset outTime))
                    {
                        this.OriginationTimestamp = outTime;
                    }
                    else
                    {
                        this.OriginationTimestamp = DateTimeOffset.MinValue;
                    }
                }
                else
                {
                    // Each value is kept as its string form, whatever type it had when serialized.
                    this.Properties.Add(enumerator.Name, ModelPropertyObject.CreateNewPropertyObject(ModelPropertyType.NotDefined));
                    this.Properties[enumerator.Name].Value = enumerator.Value.ToString();
                }
            }
        }
        #endregion

        private void InitProperties(RulesEngineModel model)
        {
            if (model != null)
            {
                foreach (ModelProperty mp in model.MessageProperties.Incoming)
                {
                    // Dictionary.Add throws on a repeated name, so two incoming properties with
                    // the same Name make construction fail.
                    this.Properties.Add(mp.Name, ModelPropertyObject.CreateNewPropertyObject(mp.Type));
                }
            }
            else
            {
                throw new Exception("The model definition for this model could not be retrieved successfully");
            }
        }
    }
}
