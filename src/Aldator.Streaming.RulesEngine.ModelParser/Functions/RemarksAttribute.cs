/*
 * Attribute storing a remarks string in its Value property.
 */
using System;

namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    /// <summary>
    /// AllowMultiple lets one element carry several separate remarks.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class RemarksAttribute : System.Attribute
    {
        public RemarksAttribute(string remarks)
        {
            Value = remarks;
        }

      public string Value { get; set; }
    }
}
