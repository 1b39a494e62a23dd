/*
 * Holds one batch of raw messages with its routing: the target grid id, the target and source twin
 * models, and the target twin or device id. MockProcessingContext.SendMsgTo uses these to pick and
 * call a MockMessageSender.
 */
using System.Collections.Generic;

namespace AldaTor.Streaming.DigitalTwin.Mock
{
    internal class MockMessageWrapper
    {
        public MockMessageWrapper()
        {
        }

        public MockMessageWrapper(uint targetInvocationGridId, string targetTwinModel, string sourceTwinModel, string targetTwinOrDeviceId, List<byte[]> messages)
        {
            TargetInvocationGridId = targetInvocationGridId;
            TargetTwinModel = targetTwinModel;
            SourceTwinModel = sourceTwinModel;
            TargetTwinOrDeviceId = targetTwinOrDeviceId;
            Messages = messages;
        }

        public uint TargetInvocationGridId { get; set; }
        public string TargetTwinModel { get; set; }
        public string SourceTwinModel { get; set; }
        public string TargetTwinOrDeviceId { get; set; }

        /// <summary>
        /// The constructor keeps the given list reference, not a copy.
        /// </summary>
        public List<byte[]> Messages { get; set; }
    }
}
