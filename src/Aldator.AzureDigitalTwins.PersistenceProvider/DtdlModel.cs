using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Aldator.AzureDigitalTwins.PersistenceProvider
{
    /// <summary>
    /// A DTDL v2 interface, serialized with Newtonsoft.Json to the document Azure Digital Twins reads.
    /// </summary>
    public class AzureDTModelPrototype
    {
        /// <summary>
        /// The model identifier, for example "dtmi:com:example:pump;1".
        /// </summary>
        [JsonProperty("@id")]
        public string Id { get; set; }

        /// <summary>
        /// Always "Interface".
        /// </summary>
        [JsonProperty("@type")]
        public string Type => "Interface";

        /// <summary>
        /// Always the DTDL v2 context.
        /// </summary>
        [JsonProperty("@context")]
        public string Context => "dtmi:dtdl:context;2";

        /// <summary>
        /// The name shown for the model.
        /// </summary>
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// The properties, telemetry and components of the interface.
        /// </summary>
        [JsonProperty("contents")]
        public List<CommonItem> Contents { get; set; }

        /// <summary>
        /// The complex schemas the contents refer to by id; null when they are written inline.
        /// </summary>
        [JsonProperty("schemas")]
        public List<ComplexCommonSchema> Schemas { get; set; }
    }

    /// <summary>
    /// One entry of an interface's contents.
    /// </summary>
    public abstract class CommonItem
    {
        /// <summary>
        /// Sets the DTDL type of the entry.
        /// </summary>
        /// <param name="type">"Property", "Telemetry" or "Component".</param>
        protected CommonItem(string type)
        {
            Type = type;
        }

        /// <summary>
        /// The DTDL type of the entry.
        /// </summary>
        [JsonProperty("@type")]
        public string Type { get; }

        /// <summary>
        /// The entry name.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// A primitive schema name, the id of a complex schema, or an inline complex schema.
        /// </summary>
        [JsonProperty("schema")]
        public object Schema { get; set; }
    }

    /// <summary>
    /// A DTDL property.
    /// </summary>
    public class PropertyItem : CommonItem
    {
        /// <summary>Creates a property entry.</summary>
        public PropertyItem() : base("Property")
        {
        }
    }

    /// <summary>
    /// A DTDL telemetry entry.
    /// </summary>
    public class TelemetryItem : CommonItem
    {
        /// <summary>Creates a telemetry entry.</summary>
        public TelemetryItem() : base("Telemetry")
        {
        }
    }

    /// <summary>
    /// A DTDL component; its schema is the id of the component's interface.
    /// </summary>
    public class ComponentItem : CommonItem
    {
        /// <summary>Creates a component entry.</summary>
        public ComponentItem() : base("Component")
        {
        }
    }

    /// <summary>
    /// A complex DTDL schema (Enum, Map or Object).
    /// </summary>
    public abstract class ComplexCommonSchema
    {
        /// <summary>
        /// Sets the kind of schema.
        /// </summary>
        /// <param name="schemaType">Schema.Enum, Schema.Map or Schema.Object.</param>
        protected ComplexCommonSchema(Schema schemaType)
        {
            SchemaType = schemaType;
        }

        /// <summary>
        /// The schema identifier (written first, before the members of the derived schema).
        /// </summary>
        [JsonProperty("@id", Order = -3)]
        public string Id { get; set; }

        /// <summary>
        /// The kind of schema, written as its DTDL type ("Enum", "Map", "Object").
        /// </summary>
        [JsonProperty("@type", Order = -2)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Schema SchemaType { get; }
    }

    /// <summary>
    /// A DTDL enum schema.
    /// </summary>
    public class EnumSchema : ComplexCommonSchema
    {
        /// <summary>Creates an enum schema.</summary>
        public EnumSchema() : base(Schema.Enum)
        {
        }

        /// <summary>
        /// The schema of the enum values ("integer" or "string").
        /// </summary>
        [JsonProperty("valueSchema")]
        [JsonConverter(typeof(StringEnumConverter))]
        public EnumValueSchema ValueSchema { get; set; }

        /// <summary>
        /// The enum values.
        /// </summary>
        [JsonProperty("enumValues")]
        public List<EnumValueCommon> EnumValues { get; set; }
    }

    /// <summary>
    /// One value of a DTDL enum.
    /// </summary>
    public abstract class EnumValueCommon
    {
        /// <summary>
        /// The value name (written first, before the value).
        /// </summary>
        [JsonProperty("name", Order = -3)]
        public string Name { get; set; }

        /// <summary>
        /// The name shown for the value.
        /// </summary>
        [JsonProperty("displayName", Order = -2)]
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// An enum value of an integer enum.
    /// </summary>
    public class EnumValueInt : EnumValueCommon
    {
        /// <summary>
        /// The value.
        /// </summary>
        [JsonProperty("enumValue")]
        public int EnumValue { get; set; }
    }

    /// <summary>
    /// A DTDL map schema.
    /// </summary>
    public class MapSchema : ComplexCommonSchema
    {
        /// <summary>Creates a map schema.</summary>
        public MapSchema() : base(Schema.Map)
        {
        }

        /// <summary>
        /// The map key.
        /// </summary>
        [JsonProperty("mapKey")]
        public MapKey MapKey { get; set; }

        /// <summary>
        /// The map value.
        /// </summary>
        [JsonProperty("mapValue")]
        public MapValue MapValue { get; set; }
    }

    /// <summary>
    /// The key of a DTDL map; DTDL map keys are always strings.
    /// </summary>
    public class MapKey
    {
        /// <summary>
        /// The key name.
        /// </summary>
        [JsonProperty("name")]
        public string Name => "key";

        /// <summary>
        /// Always "string".
        /// </summary>
        [JsonProperty("schema")]
        public string Schema => "string";
    }

    /// <summary>
    /// The value of a DTDL map.
    /// </summary>
    public class MapValue
    {
        /// <summary>
        /// The value name.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// A primitive schema name, the id of a complex schema, or an inline complex schema.
        /// </summary>
        [JsonProperty("schema")]
        public object Schema { get; set; }
    }

    /// <summary>
    /// A DTDL object schema.
    /// </summary>
    public class ObjectSchema : ComplexCommonSchema
    {
        /// <summary>Creates an object schema.</summary>
        public ObjectSchema() : base(Schema.Object)
        {
        }

        /// <summary>
        /// The object's fields.
        /// </summary>
        [JsonProperty("fields")]
        public List<ObjectField> Fields { get; set; }
    }

    /// <summary>
    /// A field of a DTDL object schema.
    /// </summary>
    public class ObjectField
    {
        /// <summary>
        /// The field name.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// A primitive schema name, the id of a complex schema, or an inline complex schema.
        /// </summary>
        [JsonProperty("schema")]
        public object Schema { get; set; }
    }
}
