using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// Two limits on retained events; nothing here says how they combine, nor rejects zero or
    /// negative values.
    /// </summary>
    public class EventRetentionPolicy
    {
        /// <summary>
        /// The maximum number of events to keep.
        /// If reached will expire the oldest events.
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public int MaxCount { get; set; }

        /// <summary>
        /// Expiration duration in days
        /// </summary>
        [Required]
        [ReadOnly(true)]
        public int ExpirationInDays { get; set; }
    }
}
