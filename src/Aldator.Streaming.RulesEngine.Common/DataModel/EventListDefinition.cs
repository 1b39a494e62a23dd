using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// An event list is bound to one data collection by name and expires entries by its retention
    /// policy.
    /// </summary>
    public class EventListDefinition
    {
        /// <summary>
        /// The name of the event list
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public String Name { get; set; }

        /// <summary>
        /// The RetentionPolicy for the events
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public EventRetentionPolicy RetentionPolicy { get; set; }

        /// <summary>
        /// Reference to a Data Collection
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public string DataCollectionName { get; set; }
    }
}
