/*
 * Attribute storing a name string in Value; by default only one may be applied per element.
 */
using System;
namespace Aldator.Streaming.RulesEngine.ModelParser.Functions
{
    public class NameAttribute : System.Attribute
    {
        public NameAttribute(string name)
       {
          Value = name;
       }

       public string Value { get; set; }
    }
}
