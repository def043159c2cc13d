using dalvoraHelperCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace rendaVio
{
    /// <summary>
    /// 后台接口
    /// </summary>
    public static class WebApiService
    {
        /// <summary>
        /// 获取Mqtt连接配置，失败返回null
        /// </summary>
        public static MqttConfigData MqttConnect()
        {
            try
            {
                string json = JsonConvert.SerializeObject(new { terminalId = SystemInfo.Instance.TerminalId, nsrsbh = TransportCenter.Instance.Nsrsbh });
                // The body carries terminalId and the registered tax id, run through getSign,
                // which adds a timestamp and a sign.
                var result = JObject.Parse(WebApiHelper.HttpPost(SystemInfo.Instance.UpdateUrl + "api/dalvora/base/transport/mqttConnect", EnvHelper.getSign(json)));
                // A nonzero code gives null, and the whole response is logged.
                if (result.Value<int>("code") != 0)
                {
                    LogHelper.WriteLog("获取MQTT配置失败：" + result);
                    return null;
                }
                // A success response without "data" also gives null.
                return result["data"]?.ToObject<MqttConfigData>();
            }
            catch (Exception ex)
            {
                // Network, parse and conversion errors give null too, so callers have one value
                // for every failure.
                LogHelper.ErrorLog("获取MQTT配置异常", ex);
                return null;
            }
        }

        /// <summary>
        /// 回传事件执行结果
        /// </summary>
        public static void EventReply(string id, int status, string body)
        {
            string json = JsonConvert.SerializeObject(new { id, status, body });
            // This call has no try. Errors from HttpPost reach the caller, unlike MqttConnect.
            WebApiHelper.HttpPost(SystemInfo.Instance.UpdateUrl + "api/dalvora/base/transport/eventReply", json);
        }
    }
}
