namespace Aldator.Streaming.RulesEngine.Common.DataModel
{
    /// <summary>
    /// Names of the built-in instance properties of a model, and the keys under which the action
    /// functions describe a message, a log entry or its target for the runtime.
    /// </summary>
    public static class BuiltInPropertyNames
    {
        /// <summary>
        /// Instance property holding the twin instance's identifier.
        /// </summary>
        public const string InstanceId = "InstanceId";

        /// <summary>
        /// Instance property holding the model name.
        /// </summary>
        public const string ModelName = "ModelName";

        /// <summary>
        /// Key of the text of a log message.
        /// </summary>
        public const string Message = "Message";

        /// <summary>
        /// Key of the severity of a log message.
        /// </summary>
        public const string Severity = "Severity";

        /// <summary>
        /// Key of the model a message is sent to.
        /// </summary>
        public const string TargetModel = "TargetModel";

        /// <summary>
        /// Key of the twin instance a message is sent to.
        /// </summary>
        public const string TargetTwinId = "TargetTwinId";
    }
}
