// Stand-in for MQTTnet's factory, options, builders and event arguments (only the members rendaVio uses).
using System;
using System.Collections.Generic;
using MQTTnet.Client;
using MQTTnet.Packets;

namespace MQTTnet
{
    public class MqttFactory
    {
        public IMqttClient CreateMqttClient() => new MqttClient();

        public MqttClientSubscribeOptionsBuilder CreateSubscribeOptionsBuilder() => new MqttClientSubscribeOptionsBuilder();
    }

    public class MqttApplicationMessage
    {
        public string Topic { get; set; }

        public ArraySegment<byte> PayloadSegment { get; set; }
    }

    public class MqttTopicFilterBuilder
    {
        private string _topic;

        public MqttTopicFilterBuilder WithTopic(string topic)
        {
            _topic = topic;
            return this;
        }

        public MqttTopicFilter Build() => new MqttTopicFilter { Topic = _topic };
    }
}

namespace MQTTnet.Packets
{
    public class MqttTopicFilter
    {
        public string Topic { get; set; }
    }
}

namespace MQTTnet.Client
{
    public class MqttClientCredentials
    {
        public MqttClientCredentials(string userName, byte[] password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public byte[] Password { get; }
    }

    public class MqttClientOptions
    {
        public string Host { get; set; }

        public int Port { get; set; } = 1883;

        /// <summary>
        /// An unset client id stays empty in this stub, unlike MQTTnet, which gives each options
        /// object a new random id.
        /// </summary>
        public string ClientId { get; set; } = "";

        public MqttClientCredentials Credentials { get; set; }
    }

    public class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions _options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithTcpServer(string host, int? port = null)
        {
            _options.Host = host;
            _options.Port = port ?? 1883;
            return this;
        }

        public MqttClientOptions Build() => _options;
    }

    public class MqttClientSubscribeOptions
    {
        public List<MqttTopicFilter> TopicFilters { get; } = new List<MqttTopicFilter>();
    }

    public class MqttClientSubscribeOptionsBuilder
    {
        private readonly MqttClientSubscribeOptions _options = new MqttClientSubscribeOptions();

        public MqttClientSubscribeOptionsBuilder WithTopicFilter(Action<MqttTopicFilterBuilder> topicFilterBuilder)
        {
            var builder = new MqttTopicFilterBuilder();
            topicFilterBuilder(builder);
            _options.TopicFilters.Add(builder.Build());
            return this;
        }

        public MqttClientSubscribeOptions Build() => _options;
    }

    public class MqttClientDisconnectedEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(string clientId, MqttApplicationMessage applicationMessage)
        {
            ClientId = clientId;
            ApplicationMessage = applicationMessage;
        }

        public string ClientId { get; }

        public MqttApplicationMessage ApplicationMessage { get; }
    }
}
