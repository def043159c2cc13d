/*
 * Broker settings returned by WebApiService.MqttConnect; Mqtt_Client connects with host, port,
 * username, password and clientId and builds subscription topics from rootTopic.
 */
namespace rendaVio
{
    public class MqttConfigData
    {
        public string host { get; set; }

        public int port { get; set; }

        public string protocol { get; set; } = string.Empty;

        public string rootTopic { get; set; }

        public string username { get; set; }

        public string password { get; set; }

        public string groupId { get; set; }

        public string clientId { get; set; }

    }
}
