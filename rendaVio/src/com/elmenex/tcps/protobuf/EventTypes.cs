using ProtoBuf;

namespace com.elmenex.tcps.protobuf
{
    [ProtoContract]
    public enum MessageType
    {
        Request = 0,
        Reply = 1,
        Ack = 2,
    }

    /// <summary>
    /// content的编码
    /// </summary>
    [ProtoContract]
    public enum ContentType
    {
        Json = 0,
        GzipJson = 1,
    }

    [ProtoContract]
    public enum TimeoutStrategy
    {
        StopReturn = 0,
        Retry = 1,
        NeverTimeout = 2,
    }

    [ProtoContract]
    public enum TimeoutRetryStrategy
    {
        DecayAlgorithm = 0,
        FixedInterval = 1,
    }

    [ProtoContract]
    public class Reply
    {
    }

    [ProtoContract]
    public class Ack
    {
    }
}
