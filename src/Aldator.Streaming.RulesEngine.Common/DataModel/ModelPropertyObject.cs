/*
 * Stores a typed property value as text. Each ModelPropertyObject pairs a ModelPropertyType with a
 * string Value. The factory methods normalise input into that string for the chosen type, and
 * Equals parses the strings back according to Type before comparing. ModelPropertyCollection is a
 * name-keyed dictionary of these objects.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    public class ModelPropertyCollection
    {
        public Dictionary<String, ModelPropertyObject> Properties { get; set; } = new Dictionary<string, ModelPropertyObject>();
    }

    /// <summary>
    /// Value is always text. Numbers, booleans and dates are parsed on demand, so Value must stay
    /// parseable for its Type or Equals will throw.
    /// </summary>
    public class ModelPropertyObject : IEquatable<ModelPropertyObject>
    {
        public ModelPropertyType Type { get; set; }
        public String Value { get; set; }

        /// <summary>
        /// Produces the default text for each type: null for NotDefined, "0.0" for Number, "False"
        /// for Boolean, and empty for String and DateTimeString.
        /// </summary>
        public static ModelPropertyObject CreateNewPropertyObject(ModelPropertyType type)
        {
            var mpo = new ModelPropertyObject() { Type = type };
            switch (type)
            {
                case ModelPropertyType.NotDefined:
                    mpo.Value = null;
                    break;
                case ModelPropertyType.Number:
                    mpo.Value = "0.0";
                    break;
                case ModelPropertyType.String:
                    mpo.Value = String.Empty;
                    break;
                case ModelPropertyType.Boolean:
                    mpo.Value = false.ToString();
                    break;
                case ModelPropertyType.DateTimeString:
                    mpo.Value = String.Empty;
                    break;
            }
            return mpo;
        }

        public static ModelPropertyObject CreateNewPropertyObject(ModelPropertyType type, Object value)
        {
            var mpo = new ModelPropertyObject() { Type = type };
            switch (type)
            {
                case ModelPropertyType.NotDefined:
                    // value.ToString() is called without a null check, so value must be non-null
                    // for NotDefined.
                    mpo.Value = value.ToString();
                    break;
                case ModelPropertyType.Number:
                    // Parses the value and reformats it, so "3.50" is stored as "3.5". Null or
                    // unparseable input such as "abc" falls back to "0.0".
                    mpo.Value = value != null && Double.TryParse(value.ToString(), out var doubleValue) ? 
                        doubleValue.ToString() : "0.0";
                    break;
                case ModelPropertyType.String:
                    mpo.Value = value != null ? value.ToString() : string.Empty;
                    break;
                case ModelPropertyType.Boolean:
                    // Boolean.TryParse ignores case and surrounding whitespace, so " TRUE " is
                    // stored as "True". Any other input is stored as "False".
                    mpo.Value = value != null && Boolean.TryParse(value.ToString(), out var boolValue) ?
                        boolValue.ToString() : false.ToString();
                    break;
                case ModelPropertyType.DateTimeString:
                    mpo.Value = value != null ? value.ToString() : string.Empty;
                    break;
            }
            return mpo;
        }

        /// <summary>
        /// Checks if two properties are equal
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(ModelPropertyObject other)
        {
            // other must be non-null; it is dereferenced immediately. Different types are never
            // equal.
            if (Type != other.Type) return false;

            switch (Type)
            {
                case ModelPropertyType.NotDefined:
                    // NotDefined values never compare equal, not even an object compared with
                    // itself.
                    return false;
                case ModelPropertyType.Number:
                    // Compares parsed doubles rather than text, so "1.0" equals "1".
                    var thisDbl = double.Parse(Value);
                    var otherDbl = double.Parse(other.Value);
                    return thisDbl == otherDbl;
                case ModelPropertyType.String:
                   // string.Compare without options is culture-sensitive and case-sensitive.
                   return string.Compare(Value, other.Value) == 0;
                case ModelPropertyType.Boolean:
                    var thisBool = bool.Parse(Value);
                    var otherBool = bool.Parse(other.Value);
                    return thisBool == otherBool;
                case ModelPropertyType.DateTimeString:
                    // An empty or null date equals only another empty or null date. This check
                    // comes before parsing, because DateTimeOffset.Parse would throw on empty
                    // text.
                    if (string.IsNullOrEmpty(Value) || string.IsNullOrEmpty(other.Value))
                        return string.IsNullOrEmpty(Value) && string.IsNullOrEmpty(other.Value);
                    var thisDateTime = DateTimeOffset.Parse(Value);
                    var otherDateTime = DateTimeOffset.Parse(other.Value);
                    // DateTimeOffset equality compares instants, so the same moment written with
                    // different offsets is equal.
                    return thisDateTime == otherDateTime;
                default:
                    return true;
            }
        }


    }
}
