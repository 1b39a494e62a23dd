using System;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// This attribute is used to specify the category description of the decorated Property.
    /// There is no validation on the value.
    /// </summary>
    public class CategoryDescriptionAttribute : Attribute
    {
        /// <summary>
        /// The description is stored exactly as passed, so null or empty text is kept and readers
        /// must handle it.
        /// </summary>
        public CategoryDescriptionAttribute(string description)
        {
            // Value has a public setter, so attribute usage can also assign it as a named
            // argument.
            Value = description;
        }
        /// <summary>
        /// This is the description of property.
        /// </summary>
        public string Value { get; set; }
    }
}
