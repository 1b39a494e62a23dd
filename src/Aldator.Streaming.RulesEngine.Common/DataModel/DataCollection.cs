/*
 * Resolves a property name against three ModelPropertyCollection sources and returns a new
 * ModelPropertyObject built from the matching entry's type and value. It also holds a required,
 * read-only collection name and the list of property names to track. A plain name is looked up in
 * overrides and then in instance. A two-segment dotted name must start with "Incoming" and is
 * looked up in incoming. Every other case throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    public class DataCollection
    {
        /// <summary>
        /// The name of the data collection of the tracked properties
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public string Name { get; set; }

        /// <summary>
        /// List of the properties to track
        /// </summary>
        public List<string> PropertiesToTrack { get; set; } = new List<string>();

        /// <summary>
        /// Get a property by name
        /// </summary>
        /// <param name="propertyName">the property name</param>
        /// <param name="instance">the instance</param>
        /// <param name="overrides">overriding properties</param>
        /// <param name="incoming">incoming properties from the twin</param>
        /// <returns></returns>
        public static ModelPropertyObject GetProperty(string propertyName, ModelPropertyCollection instance, ModelPropertyCollection overrides, ModelPropertyCollection incoming)
        {
            var nameSegments = propertyName.Split('.');
            // A name with no dot, e.g. "Temperature", checks overrides before instance, so an
            // override wins when both hold the key; if neither holds it, control falls through to
            // the final throw.
            if (nameSegments.Length == 1)
            {
                if (overrides.Properties.ContainsKey(propertyName))
                {
                    var m = overrides.Properties[propertyName];
                    return ModelPropertyObject.CreateNewPropertyObject(m.Type, m.Value);
                }
                else if (instance.Properties.ContainsKey(propertyName))
                {
                    var m = instance.Properties[propertyName];
                    return ModelPropertyObject.CreateNewPropertyObject(m.Type, m.Value);
                }
            }
            else if (nameSegments.Length == 2)
            {
                // With two segments, e.g. "Incoming.Temperature", only the case-sensitive
                // "Incoming" prefix is accepted, and the lookup key is "Temperature".
                ModelPropertyCollection collection = null;
                var suffix = nameSegments[1];
                // incoming
                if (nameSegments[0] == "Incoming")
                {
                    collection = incoming;
                }
                else
                {
                    throw new Exception($"Invalid property namespace: {nameSegments[0]}");
                }
                if (collection != null)
                {
                    if (collection.Properties.ContainsKey(suffix))
                    {
                        var m = collection.Properties[suffix];
                        return ModelPropertyObject.CreateNewPropertyObject(m.Type, m.Value);
                    }
                    else
                        throw new Exception($"Cannot find a property named {propertyName}");
                }
            }
            // Reached for names of three or more segments such as "a.b.c", for a plain name found
            // in neither collection, and when incoming is null.
            throw new Exception($"Invalid property name: {propertyName}");
        }
    }
}
