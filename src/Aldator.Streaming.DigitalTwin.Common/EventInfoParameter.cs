namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// Encapsulates information about the firing event.
    /// </summary>
    public sealed class EventInfoParameter
    {
        /// <summary>
        /// The name of the source DigitalTwin model that called this DigitalTwin instance.
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// The id of the source DigitalTwin instance that called this DigitalTwin instance.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The numeric id of the DigitalTwin instance that initiated the call to this DigitalTwin instance.
        /// </summary>
        public int Source { get; set; }

        /// <summary>
        /// The message verb specified by the caller.
        /// </summary>
        public string Verb { get; set; }
    }
}
