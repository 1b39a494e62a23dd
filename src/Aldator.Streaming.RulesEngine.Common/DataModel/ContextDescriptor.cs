using Aldator.Streaming.DigitalTwin.Core;

namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// What an expression is evaluated against: the twin instance, the processing context of the
    /// call and the properties of the incoming message (null for timer and simulation rules).
    /// Functions marked RequiresInstanceDetails receive it as their first argument.
    /// </summary>
    public class ContextDescriptor
    {
        /// <summary>
        /// The twin instance the rule runs for.
        /// </summary>
        public RuleBasedTwinModel InstanceDetails { get; set; }

        /// <summary>
        /// The processing context of the current call.
        /// </summary>
        public ProcessingContext ProcessingContext { get; set; }

        /// <summary>
        /// The properties of the incoming message, read through "Incoming.Name".
        /// </summary>
        public ModelPropertyCollection IncomingProperties { get; set; }
    }
}
