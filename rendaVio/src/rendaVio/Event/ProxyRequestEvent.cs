using com.elmenex.tcps.protobuf;
using dalvoraHelperCommon;
using Newtonsoft.Json;
using rendaVio.MqttEvent;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace rendaVio.Event
{
    /// <summary>
    /// 云代理请求：在本机执行云端下发的HTTP请求，结果回传后台
    /// </summary>
    [TransportEvent("proxyRequest")]
    public class ProxyRequestEvent : IMqttEvent
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        public void Process(string sessionId, string eventName, EventMessage message)
        {
            int status;
            string body;
            try
            {
                var content = message.contentType == ContentType.GzipJson ? CommonHelper.GzipDecompress(message.Content) : message.Content;
                var data = JsonConvert.DeserializeObject<ProxyRequestData>(Encoding.UTF8.GetString(content));
                var request = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(data.method) ? "GET" : data.method.ToUpper()), data.url);
                if (data.body != null)
                {
                    request.Content = new StringContent(data.body, Encoding.UTF8);
                    request.Content.Headers.ContentType = null;
                }
                foreach (var header in data.headers ?? new Dictionary<string, string>())
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                status = (int)response.StatusCode;
                body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("代理请求异常：" + message.Id, ex);
                status = 0;
                body = ex.GetOriginalException().Message;
            }
            try
            {
                WebApiService.EventReply(message.Id, status, body);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("代理请求回传异常：" + message.Id, ex);
            }
        }

        private class ProxyRequestData
        {
            public string url { get; set; }

            public string method { get; set; }

            public Dictionary<string, string> headers { get; set; }

            public string body { get; set; }
        }
    }
}
