/*
 * Holds one message for display: when it occurred, its message type, and its model property values
 * keyed by name.
 */
using Aldator.Streaming.RulesEngine.Common.DataModel;
using System;
using System.Collections.Generic;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    public class MessageToDisplay
    {
        public DateTimeOffset TimeStamp { get; set; }
        public MessageType MessageType { get; set; }
        public Dictionary<string, ModelPropertyObject> Properties { get; set; }
    }
}
