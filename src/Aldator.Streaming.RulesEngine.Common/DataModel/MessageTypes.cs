namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// Names of the message kinds of the rule language: the prefix of incoming message properties
    /// ("Incoming.Temp") and the action names the editor offers. Callers compare them ignoring
    /// case.
    /// </summary>
    public static class MessageTypes
    {
        /// <summary>
        /// Prefix of the properties of the message that triggered the rule.
        /// </summary>
        public const string Incoming = "Incoming";

        /// <summary>
        /// Sends a message back to the twin's data source.
        /// </summary>
        public const string SendToSource = "SendToSource";

        /// <summary>
        /// Writes a message to the log.
        /// </summary>
        public const string LogMessage = "LogMessage";

        /// <summary>
        /// Sends a message to another twin.
        /// </summary>
        public const string SendToTwin = "SendToTwin";
    }
}
