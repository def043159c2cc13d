/*
 * Protobuf-net contract for the envelope Mqtt_Client decodes from each received MQTT payload;
 * Mqtt_Client uses its Id to drop repeats and its timeout fields to choose how the handler runs.
 * The ProtoMember numbers are the wire field numbers, so renumbering one makes messages from
 * unchanged senders decode into the wrong property.
 */
using ProtoBuf;
using System.ComponentModel;

namespace com.elmenex.tcps.protobuf
{
    [ProtoContract]
    public class EventMessage : IExtensible
    {
        [ProtoMember(1, Name = @"id")]
        [DefaultValue("")]
        public string Id { get; set; } = "";

        [ProtoMember(2)]
        public MessageType messageType { get; set; }

        [ProtoMember(3, Name = @"content")]
        public byte[] Content { get; set; }

        [ProtoMember(4)]
        public ContentType contentType { get; set; }

        [ProtoMember(5)]
        public ulong sendTime { get; set; }

        [ProtoMember(6, Name = @"reply")]
        public Reply Reply { get; set; }

        [ProtoMember(7, Name = @"ack")]
        public Ack Ack { get; set; }

        [ProtoMember(8, Name = @"timeout")]
        public uint Timeout { get; set; }

        [ProtoMember(9)]
        public TimeoutStrategy timeoutStrategy { get; set; }

        [ProtoMember(10)]
        public uint timeoutRetry { get; set; }

        [ProtoMember(11)]
        public uint timeoutRetryInterval { get; set; }

        [ProtoMember(12)]
        public TimeoutRetryStrategy timeoutRetryStrategy { get; set; }

        private IExtension __pbn__extensionData;
        /// <summary>
        /// Keeps fields whose numbers are not declared above, so they survive decoding and
        /// re-encoding instead of being dropped.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
          => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
    }
}
