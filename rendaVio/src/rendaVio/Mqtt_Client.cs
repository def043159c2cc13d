/*
 * Keeps one shared MQTT connection and dispatches each received message to a handler found by
 * reflection. The singleton's constructor starts an hourly cleanup timer and maps each
 * TransportEventAttribute name on every IMqttEvent type to a closure. Connect fetches broker
 * settings, wires the receive handler, then starts an endless loop that checks the connection
 * every 15 seconds and reconnects and resubscribes when a ping fails. Messages run on at most five
 * tasks at once, each decoded as an EventMessage, dropped if its Id was accepted recently, and run
 * under its own timeout strategy.
 */
using com.elmenex.tcps.protobuf;
using dalvoraHelperCommon;
using rendaVio.Event;
using rendaVio.MqttEvent;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Packets;
using ProtoBuf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace rendaVio
{
    /// <summary>
    /// Mqtt客户端
    /// </summary>
    public class Mqtt_Client
    {
        private static readonly Mqtt_Client _instance;

        private static IMqttClient mqttClient;

        /// <summary>
        /// 保证事件唯一性
        /// </summary>
        static ConcurrentDictionary<string, DateTime> _runningEventMessageIds;

        static Mqtt_Client()
        {
            // The instance is built before _runningEventMessageIds is assigned; this works only
            // because the timer callback and the message closures read that dictionary later,
            // never during construction.
            _instance = new Mqtt_Client();
            _runningEventMessageIds = new ConcurrentDictionary<string, DateTime>();
        }

        /// <summary>
        /// 事件订阅委托(发布名,发布实体)
        /// </summary>
        private readonly Dictionary<string, Action<string, string, byte[]>> eventDic
            = new Dictionary<string, Action<string, string, byte[]>>();

        /// <summary>
        /// 构造函数
        /// </summary>
        private Mqtt_Client()
        {
            AutoClear();
            LoadEvents();
        }

        /// <summary>
        /// 加载事件
        /// </summary>
        private void LoadEvents()
        {
            var eventTypes = CommonHelper.GetAllClassesByInterface(typeof(IMqttEvent));
            foreach (var type in eventTypes)
            {
                // Needs a public parameterless constructor; this one instance serves every message
                // of its type, so its Process may run on several messages at once.
                var eventProcess = Activator.CreateInstance(type);
                // Found by name only; if the type has no public Process, methodInfo is null and
                // every call fails inside the try below, where it is just logged.
                var methodInfo = type.GetMethod("Process");
                // Cast expects every custom attribute on the type to be a TransportEventAttribute;
                // any other attribute throws InvalidCastException when attrs is enumerated, and a
                // type with none registers no topic.
                var attrs = type.GetCustomAttributes().Cast<TransportEventAttribute>();
                foreach (var attr in attrs)
                {
                    eventDic.Add(attr.PubName, (sessionId, eventName, bytes) =>
                    {
                        // Decoding runs before the duplicate check and outside the try, so an
                        // undecodable payload throws out of this closure into the receive task
                        // instead of being logged here.
                        var msg = GetEventMessage(bytes);
                        ExecuteProcess(msg, () =>
                        {
                            try
                            {
                                methodInfo.Invoke(eventProcess, new object[] { sessionId, eventName, msg });
                            }
                            catch (Exception ex)
                            {
                                LogHelper.ErrorLog("事件处理异常：" + msg.Id, ex.GetOriginalException());
                            }
                        });
                    });
                }
            }
        }

        /// <summary>
        /// 按时间自动清理
        /// </summary>
        private void AutoClear()
        {
            // Every hour, drops Ids accepted more than five minutes earlier, so a repeated Id
            // stays blocked from about 5 up to about 65 minutes after it was first accepted.
            var timer = new System.Timers.Timer
            {
                Interval = TimeSpan.FromHours(1).TotalMilliseconds,
                AutoReset = true
            };
            timer.Elapsed += (sender, e) =>
            {
                List<string> deleteIds = new List<string>();
                foreach (var item in _runningEventMessageIds)
                {
                    if (new TimeSpan(DateTime.Now.Ticks - item.Value.Ticks).TotalMinutes > 5)
                    {
                        deleteIds.Add(item.Key);
                    }
                }
                foreach (var item in deleteIds)
                {
                    _runningEventMessageIds.TryRemove(item, out _);
                }
            };
            timer.Start();
        }

        public static Mqtt_Client Instance => _instance;

        public bool IsConnected => (mqttClient is not null && mqttClient.IsConnected);

        public void Connect()
        {
            var mqttConfigData = WebApiService.MqttConnect();
            if (mqttConfigData is null)
            {
                return;
            }

            var mqttFactory = new MqttFactory();
            mqttClient = mqttFactory.CreateMqttClient();
            mqttClient.DisconnectedAsync += a =>
            {
                LogHelper.WriteLog("MQTT已断开");
                return Task.CompletedTask;
            };

            ConcurrentProcessingWithLimit(CancellationToken.None, mqttClient);

            var mqttClientOptions = new MqttClientOptionsBuilder()
            .WithTcpServer(mqttConfigData.host, mqttConfigData.port)
            .Build();

            mqttClientOptions.Credentials = new MqttClientCredentials(mqttConfigData.username, Encoding.Default.GetBytes(mqttConfigData.password));
            mqttClientOptions.ClientId = mqttConfigData.clientId;

            Task.Run(async () =>
            {
                // Never exits: a successful ping waits 15 s and checks again; otherwise it
                // connects and subscribes, logs any exception, and waits the same 15 s before the
                // next attempt.
                while (true)
                {
                    try
                    {
                        if (await mqttClient.TryPingAsync())
                        {
                            await Task.Delay(TimeSpan.FromSeconds(15));
                            continue;
                        }

                        await mqttClient.ConnectAsync(mqttClientOptions, CancellationToken.None);
                        LogHelper.WriteLog("MQTT连接成功");

                        MqttClientSubscribeOptionsBuilder mqttClientSubscribeOptionsBuilder = mqttFactory.CreateSubscribeOptionsBuilder();

                        foreach (var eventName in eventDic.Keys)
                        {
                            mqttClientSubscribeOptionsBuilder.WithTopicFilter(f =>
                            {
                                f.WithTopic($"{mqttConfigData.rootTopic}/{SystemInfo.Instance.TerminalId}/{eventName}");
                            });
                        }

                        MqttClientSubscribeOptions mqttClientSubscribeOptions = mqttClientSubscribeOptionsBuilder.Build();

                        await mqttClient.SubscribeAsync(mqttClientSubscribeOptions, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteLog($"MQTT异常：{ex.Message}");
                    }

                    await Task.Delay(TimeSpan.FromSeconds(15));
                }
            });
        }

        /// <summary>
        /// 消息回调事件(限制最大任务数量为5)
        /// </summary>
        private void ConcurrentProcessingWithLimit(CancellationToken shutdownToken, IMqttClient mqttClient)
        {
            // 限制最大任务数量为5(未达上限,则直接Task.Run执行)
            var concurrent = new SemaphoreSlim(5);
            // The handler awaits a slot before returning, so a sixth message waits until one of
            // the five running tasks finishes.
            mqttClient.ApplicationMessageReceivedAsync += async ea =>
            {
                // await操作防止超出设定值
                await concurrent.WaitAsync(shutdownToken).ConfigureAwait(false);

                _ = Task.Run(async () =>
                {
                    try
                    {
                        LogHelper.WriteLog("MQTT接收到：" + ea.ApplicationMessage.Topic);
                        var topics = ea.ApplicationMessage.Topic.Split(new char[] { '/' });
                        // With rootTopic "r" and terminal "T1", topic "r/T1/evt" splits into r,
                        // T1, evt, so index 2 is the event name only when rootTopic contains no
                        // '/'. A name missing from eventDic throws KeyNotFoundException, which
                        // ends only this task.
                        var eventName = topics[2];
                        eventDic[eventName](ea.ClientId, eventName, ea.ApplicationMessage.PayloadSegment.Array);
                    }
                    finally
                    {
                        // Released in finally so a throwing dispatch still frees its slot and the
                        // limit does not shrink.
                        concurrent.Release();
                    }
                }, shutdownToken);
            };
        }

        private static EventMessage GetEventMessage(byte[] bytes)
        {
            using var ms = new MemoryStream(bytes);
            return Serializer.Deserialize<EventMessage>(ms);
        }

        public void DisConnect()
        {
            mqttClient?.DisconnectAsync();
        }

        /// <summary>
        /// 异步执行事件
        /// </summary>
        private async void ExecuteProcess(EventMessage eventMessage, Action action)
        {
            // Despite the name, the NeverTimeout and default branches stop waiting after 90000 ms
            // (90 s); no branch ever cancels the action itself.
            int neverTimeout = 90000;
            // TryAdd fails for an Id already present, so a message reusing an Id accepted within
            // the cleanup window is dropped without running.
            if (!_runningEventMessageIds.TryAdd(eventMessage.Id, DateTime.Now))
            {
                return;
            }
            switch (eventMessage.timeoutStrategy)
            {
                // 超时返回(不管函数有无执行完毕)
                case TimeoutStrategy.StopReturn:
                    // Waits at most Timeout ms and ignores the result; after a timeout the action
                    // keeps running. A Timeout of 0 returns almost at once.
                    await Task.Run(action).TryWithTimeoutAfter(TimeSpan.FromMilliseconds(eventMessage.Timeout));
                    break;
                // 重试
                case TimeoutStrategy.Retry:
                    bool success = true;
                    int retryCount = 0;
                    uint retryDelay = eventMessage.timeoutRetryInterval;
                    // With timeoutRetry 2, interval 1000 and DecayAlgorithm: run, wait 2000, run,
                    // wait 4000, run, then stop, so at most timeoutRetry + 1 runs; other retry
                    // strategies wait the plain interval every time.
                    do
                    {
                        // 重试时的延迟sleep        
                        if (retryCount > 0)
                        {
                            switch (eventMessage.timeoutRetryStrategy)
                            {
                                // 惰性延迟
                                case TimeoutRetryStrategy.DecayAlgorithm:
                                    retryDelay = retryDelay * 2;
                                    if (retryDelay > 3600000) { retryDelay = 3600000; }// 最大1小时
                                    break;
                                default:
                                    break;
                            }
                            Thread.Sleep((int)retryDelay);
                        }
                        // The action from LoadEvents catches handler exceptions itself, so a
                        // throwing handler counts as success; only a timeout leads to a retry, and
                        // the timed-out run may still be executing when the next one starts.
                        success = await Task.Run(action).TryWithTimeoutAfter(TimeSpan.FromMilliseconds(eventMessage.Timeout));
                        if (success is false)
                        {
                            retryCount++;
                        }
                    } while (success is false && retryCount <= eventMessage.timeoutRetry);
                    break;
                // 永不过期
                case TimeoutStrategy.NeverTimeout:
                default:
                    await Task.Run(action).TryWithTimeoutAfter(TimeSpan.FromMilliseconds(neverTimeout));
                    break;
            }
        }
    }
}
