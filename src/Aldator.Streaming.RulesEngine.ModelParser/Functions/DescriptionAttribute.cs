/*
 * Attribute storing a description string in Value; by default only one may be applied per element.
 */
using System;
namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    public class DescriptionAttribute : System.Attribute
    {
        public DescriptionAttribute(string description)
       {
          Value = description;
       }

       public string Value { get; set; }
    }
}
