// Stand-in for MQTTnet's IMqttClient: an MQTT 3.1.1 client over TCP (CONNECT with user name and password,
// SUBSCRIBE at QoS 0, PUBLISH received, PINGREQ/PINGRESP, DISCONNECT).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MQTTnet.Client
{
    public interface IMqttClient
    {
        bool IsConnected { get; }
        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken);
        Task SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken);
        Task<bool> TryPingAsync(CancellationToken cancellationToken = default);
        Task DisconnectAsync();
    }

    internal class MqttClient : IMqttClient
    {
        /// <summary>
        /// Sent to the broker in CONNECT, but this stub never pings on its own; MQTTnet runs a
        /// keep-alive loop that pings while idle, whereas here only TryPingAsync sends one.
        /// </summary>
        private const int KeepAliveSeconds = 60;
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1);
        private TcpClient _tcp;
        private Stream _stream;
        private string _clientId;
        private ushort _packetId;
        private TaskCompletionSource<byte[]> _connAck, _subAck, _pingResp;

        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        public event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;

        public bool IsConnected { get; private set; }

        public async Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken)
        {
            Close();
            _tcp = new TcpClient();
            // The cancellationToken parameters of ConnectAsync and SubscribeAsync are ignored in
            // this stub, unlike MQTTnet, where cancelling aborts the operation.
            await _tcp.ConnectAsync(options.Host, options.Port).ConfigureAwait(false);
            _stream = _tcp.GetStream();
            _clientId = options.ClientId ?? "";

            var body = new MemoryStream();
            WriteString(body, Encoding.UTF8.GetBytes("MQTT"));
            body.WriteByte(4); // protocol level 3.1.1
            byte flags = 0x02; // clean session
            if (options.Credentials?.UserName != null) flags |= 0x80;
            if (options.Credentials?.Password != null) flags |= 0x40;
            body.WriteByte(flags);
            body.WriteByte(KeepAliveSeconds >> 8);
            body.WriteByte(KeepAliveSeconds & 0xFF);
            WriteString(body, Encoding.UTF8.GetBytes(_clientId));
            if (options.Credentials?.UserName != null) WriteString(body, Encoding.UTF8.GetBytes(options.Credentials.UserName));
            if (options.Credentials?.Password != null) WriteString(body, options.Credentials.Password);

            _connAck = new TaskCompletionSource<byte[]>();
            _ = ReceiveLoop(_stream);
            await SendAsync(0x10, body.ToArray()).ConfigureAwait(false);
            byte[] ack = await WaitAsync(_connAck).ConfigureAwait(false);
            if (ack.Length < 2 || ack[1] != 0)
            {
                Close();
                throw new IOException("MQTT connection refused, return code " + (ack.Length < 2 ? -1 : ack[1]));
            }
            IsConnected = true;
        }

        public async Task SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken)
        {
            var body = new MemoryStream();
            ushort id = ++_packetId == 0 ? ++_packetId : _packetId;
            body.WriteByte((byte)(id >> 8));
            body.WriteByte((byte)id);
            foreach (var filter in options.TopicFilters)
            {
                WriteString(body, Encoding.UTF8.GetBytes(filter.Topic));
                body.WriteByte(0); // QoS 0
            }
            _subAck = new TaskCompletionSource<byte[]>();
            await SendAsync(0x82, body.ToArray()).ConfigureAwait(false);
            byte[] ack = await WaitAsync(_subAck).ConfigureAwait(false);
            for (int i = 2; i < ack.Length; i++)
            {
                if (ack[i] == 0x80) throw new IOException("MQTT subscription refused");
            }
        }

        public async Task<bool> TryPingAsync(CancellationToken cancellationToken = default)
        {
            if (!IsConnected) return false;
            try
            {
                _pingResp = new TaskCompletionSource<byte[]>();
                await SendAsync(0xC0, new byte[0]).ConfigureAwait(false);
                await WaitAsync(_pingResp).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task DisconnectAsync()
        {
            if (IsConnected)
            {
                try { await SendAsync(0xE0, new byte[0]).ConfigureAwait(false); } catch (Exception) { }
            }
            Close();
        }

        private void Close()
        {
            IsConnected = false;
            _stream = null;
            _tcp?.Close();
            _tcp = null;
        }

        private static async Task<byte[]> WaitAsync(TaskCompletionSource<byte[]> tcs)
        {
            if (await Task.WhenAny(tcs.Task, Task.Delay(ReplyTimeout)).ConfigureAwait(false) != tcs.Task)
                throw new TimeoutException("MQTT broker did not answer");
            return await tcs.Task.ConfigureAwait(false);
        }

        private async Task SendAsync(byte header, byte[] body)
        {
            var packet = new MemoryStream();
            packet.WriteByte(header);
            int length = body.Length;
            do
            {
                byte b = (byte)(length % 128);
                length /= 128;
                packet.WriteByte(length > 0 ? (byte)(b | 0x80) : b);
            } while (length > 0);
            packet.Write(body, 0, body.Length);
            var stream = _stream ?? throw new IOException("MQTT not connected");
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await stream.WriteAsync(packet.GetBuffer(), 0, (int)packet.Length).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private async Task ReceiveLoop(Stream stream)
        {
            Exception error = null;
            try
            {
                while (true)
                {
                    byte header = (await ReadExactly(stream, 1).ConfigureAwait(false))[0];
                    int length = 0, multiplier = 1;
                    byte b;
                    do
                    {
                        b = (await ReadExactly(stream, 1).ConfigureAwait(false))[0];
                        length += (b & 0x7F) * multiplier;
                        multiplier *= 128;
                    } while ((b & 0x80) != 0);
                    byte[] body = await ReadExactly(stream, length).ConfigureAwait(false);
                    switch (header >> 4)
                    {
                        case 2: _connAck?.TrySetResult(body); break;
                        case 3: await OnPublish(header, body).ConfigureAwait(false); break;
                        case 9: _subAck?.TrySetResult(body); break;
                        case 13: _pingResp?.TrySetResult(body); break;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            foreach (var tcs in new[] { _connAck, _subAck, _pingResp })
                tcs?.TrySetException(new IOException("MQTT connection closed", error));
            if (stream != _stream) return; // an older connection, replaced by ConnectAsync
            bool wasConnected = IsConnected;
            Close();
            if (wasConnected && DisconnectedAsync != null)
                await DisconnectedAsync(new MqttClientDisconnectedEventArgs { Exception = error }).ConfigureAwait(false);
        }

        private async Task OnPublish(byte header, byte[] body)
        {
            int topicLength = body[0] << 8 | body[1];
            string topic = Encoding.UTF8.GetString(body, 2, topicLength);
            int offset = 2 + topicLength;
            int qos = (header >> 1) & 3;
            if (qos > 0)
            {
                byte[] id = { body[offset], body[offset + 1] };
                offset += 2;
                if (qos == 1) await SendAsync(0x40, id).ConfigureAwait(false); // PUBACK
            }
            byte[] payload = new byte[body.Length - offset];
            Array.Copy(body, offset, payload, 0, payload.Length);
            var message = new MqttApplicationMessage { Topic = topic, PayloadSegment = new ArraySegment<byte>(payload) };
            var handler = ApplicationMessageReceivedAsync;
            if (handler != null)
                await handler(new MqttApplicationMessageReceivedEventArgs(_clientId, message)).ConfigureAwait(false);
        }

        private static async Task<byte[]> ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = await stream.ReadAsync(buffer, read, count - read).ConfigureAwait(false);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        private static void WriteString(Stream s, byte[] bytes)
        {
            s.WriteByte((byte)(bytes.Length >> 8));
            s.WriteByte((byte)bytes.Length);
            s.Write(bytes, 0, bytes.Length);
        }
    }
}
