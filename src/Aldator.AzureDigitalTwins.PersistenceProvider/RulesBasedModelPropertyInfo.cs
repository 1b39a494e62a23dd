using System;

namespace Aldator.AzureDigitalTwins.PersistenceProvider
{
    /// <summary>
    /// A property of a rules-engine model as the DTDL generator describes it: its name and the
    /// .NET type its values have.
    /// </summary>
    public class RulesBasedModelPropertyInfo
    {
        /// <summary>
        /// The property name, already cleaned to a legal DTDL name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The .NET type of the property's values.
        /// </summary>
        public Type PropertyType { get; set; }
    }
}
