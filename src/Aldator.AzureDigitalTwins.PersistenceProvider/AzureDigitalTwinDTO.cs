using System.Collections.Generic;

namespace Aldator.AzureDigitalTwins.PersistenceProvider
{
    /// <summary>
    /// The state of one twin instance as it is kept in the Azure Digital Twins service: the values
    /// of the twin's component, by property name.
    /// </summary>
    public class AzureDigitalTwinDTO
    {
        /// <summary>
        /// Creates an empty record.
        /// </summary>
        public AzureDigitalTwinDTO()
        {
        }

        /// <summary>
        /// Creates a record with the identity and a copy of the values of another record. The values
        /// themselves are shared, only the dictionary is new.
        /// </summary>
        /// <param name="other">The record to copy; null gives an empty record.</param>
        public AzureDigitalTwinDTO(AzureDigitalTwinDTO other)
        {
            if (other != null)
            {
                TwinId = other.TwinId;
                ModelId = other.ModelId;
                ComponentName = other.ComponentName;
                PropertyValues = new Dictionary<string, object>(other.PropertyValues);
            }
        }

        /// <summary>
        /// The twin instance identifier ($dtId in the service).
        /// </summary>
        public string TwinId { get; set; }

        /// <summary>
        /// The DTDL model identifier of the twin.
        /// </summary>
        public string ModelId { get; set; }

        /// <summary>
        /// The name of the component that holds the values.
        /// </summary>
        public string ComponentName { get; set; }

        /// <summary>
        /// The component's values by property name.
        /// </summary>
        public Dictionary<string, object> PropertyValues { get; set; } = new Dictionary<string, object>();
    }
}
