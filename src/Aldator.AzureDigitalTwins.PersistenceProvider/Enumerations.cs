using System.ComponentModel.DataAnnotations; // required by DisplayAttribute

namespace Aldator.AzureDigitalTwins.PersistenceProvider
{
    /// <summary>
    /// Members take consecutive values from zero in declaration order, so inserting a member
    /// renumbers every member after it.
    /// </summary>
    public enum ADTMetamodelClass
    {
        Interface = 0,
        Telemetry,
        Property,
        Command,
        Relationship,
        Component,
    }

    /// <summary>
    /// Display names hold the lowercase schema names written to and read from model definitions;
    /// the numeric values are explicit, so reordering members does not change stored numbers.
    /// </summary>
    public enum Schema
    {
        [Display(Name = "unknown")]
        Unknown = 0,
        [Display(Name = "string")]
        String = 1,
        [Display(Name = "boolean")]
        Boolean = 2,
        [Display(Name = "integer")]
        Integer = 3,
        [Display(Name = "long")]
        Long = 4,
        [Display(Name = "float")]
        Float = 5,
        [Display(Name = "double")]
        Double  = 6,
        [Display(Name = "date")]
        Date = 7,
        [Display(Name = "time")]
        Time = 8,
        [Display(Name = "dateTime")]
        DateTime = 9,
        [Display(Name = "duration")]
        Duration = 10,
        [Display(Name = "array")]
        Array = 11,
        [Display(Name = "enum")]
        Enum = 12,
        [Display(Name = "map")]
        Map = 13,
        [Display(Name = "object")]
        Object = 14,
    }

    /// <summary>
    /// Member names are lowercase to match the schema keywords, and string needs the @ prefix
    /// because it is a C# keyword.
    /// </summary>
    public enum EnumValueSchema
    {
        [Display(Name = "integer")]
        integer = 1,
        [Display(Name = "string")]
        @string = 2,
    }

    public enum InputFileType
    {
        Unspecified = 0,
        ModelJson,
        ModelZip,
    }

    /// <summary>
    /// How a twin's state is laid out, which decides how it is mapped to the service's record.
    /// </summary>
    public enum DigitalTwinModelType
    {
        /// <summary>A twin class whose public properties are its state.</summary>
        RuleBasedHelperModel,
        /// <summary>A rules-engine twin (RuleBasedTwinModel).</summary>
        RuleBasedTwinModel,
    }
}
