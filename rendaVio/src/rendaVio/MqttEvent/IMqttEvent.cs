using com.elmenex.tcps.protobuf;

namespace rendaVio.MqttEvent
{
    /// <summary>
    /// Mqtt事件处理
    /// </summary>
    public interface IMqttEvent
    {
        void Process(string sessionId, string eventName, EventMessage message);
    }
}
