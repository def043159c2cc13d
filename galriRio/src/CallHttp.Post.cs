/*
 * Sends an HTTP POST described by a dynamic argument (url, optional config.headers as JSON,
 * optional data) and packs the response status, headers, Set-Cookie value and body into a
 * ReturnModel inside a ResultModel.Result. Header names that HttpWebRequest exposes as properties
 * are routed to those properties, and the rest go into the Headers collection. Error-status
 * responses are still read through WebException.Response. Any exception yields result code -1 with
 * status "400" and the exception text.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Text;
using System.Net;
using System.IO;
using Newtonsoft.Json;

namespace galriRio
{
    public partial class CallHttp
    {
        public ResultModel.Result<ReturnModel> PostHttp(dynamic a)
        {
            try
            {
                // These ServicePointManager settings are process-wide, so they also apply to every
                // later request in the process, not only this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The callback must be registered before GetRequestStream or GetResponse opens the
                // connection, because that is when the server certificate is checked.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(a.url);//目标

                request.Method = "POST";
                // Redirects are not followed, so a 3xx answer is returned as is, with its own
                // status and Location header.
                request.AllowAutoRedirect = false;

                if (a.config != null)
                {
                    // config.headers is turned into text and parsed as a JSON object; each
                    // property becomes one header name and value.
                    dynamic objs = JsonConvert.DeserializeObject(Convert.ToString(a.config.headers));
                    foreach (var m in objs)
                    {

                        string key = m.Name as string;
                        string val = Convert.ToString(m.Value);
                        // HttpWebRequest rejects these restricted names in Headers.Add, so they go
                        // to their properties; continue skips the generic Add at the loop's end.
                        // Matching is case-sensitive, so "accept" falls through to Headers.Add.
                        switch (key)
                        {
                            case "Accept":
                                //获取或设置HTTP的Accept标头值
                                request.Accept = val;
                                continue;
                            case "Expect":
                                //Expect属性一旦被调用后，HTTP1.1将默认开启HttpWebRequest的Expect100-continue阻碍因子，该阻碍因子会发送一个预HTTP请求确定主机是否支持文件请求描述语义。客户端通常要与指定了用Expect头指定的语义的服务通信。
                                request.Expect = val;
                                continue;
                            case "Connection":
                                //Connection为keep-alive时添加Keep-Alive头
                                if (val == "keep-alive")
                                {
                                    // Only the exact value "keep-alive" adds anything; any other
                                    // Connection value is dropped.
                                    request.Headers.Add(HttpRequestHeader.KeepAlive, "TRUE");
                                }
                                continue;
                            case "User-Agent":
                                //获得或设置HTTP协议中User-Agent的值,这个值包括了浏览器的类型，操作系统的类型及版本等信息。
                                request.UserAgent = val;
                                continue;
                            case "Date":
                                //时间，支持DateTime对象,如果有需要需要转换为DateTime类型
                                request.Date = DateTime.Parse(val);
                                continue;
                            case "Host":
                                //设置Host的值
                                request.Host = val;
                                continue;
                            case "If-Modified-Since":
                                //DateTime类型,如果有需要需要转换为DateTime类型
                                request.IfModifiedSince = DateTime.Parse(val);
                                continue;
                            case "Transfer-Encoding":
                                //获取或设置Transfer-encoding HTTP头的值
                                request.TransferEncoding = val;
                                continue;
                            case "Content-Length":
                                //传送内容长度, HTTP1.1中使用, 这个属性基本是不需要手工设置的
                                request.ContentLength = Convert.ToInt64(val);
                                continue;
                            case "Content-Type":
                                //请求的Internet媒体类型
                                request.ContentType = val;
                                continue;
                            // A Range header is dropped entirely.
                            case "Range":
                                continue;
                            case "Referer":
                                //请求的来源地址,比如:关注栏目携带的页面地址
                                request.Referer = val;
                                continue;
                            case "Accept-Encoding":
                                // Any value containing "gzip" turns on automatic gzip and deflate
                                // decompression; the Accept-Encoding value itself is never added
                                // as a header.
                                if (val.Contains("gzip"))
                                {
                                    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                                }
                                continue;
                        }
                        // Every name not matched above is added with its value unchanged.
                        request.Headers.Add(m.Name.ToString(), val);
                    }
                }

                if (a.data != null)
                {
                    // ContentLength is the UTF-8 byte count, not the character count; for example,
                    // "é" is 1 character but 2 bytes.
                    byte[] requestContent = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(a.data));
                    request.ContentLength = requestContent.Length;
                   
                    Stream requestStream = request.GetRequestStream();
                    requestStream.Write(requestContent, 0, requestContent.Length);
                    requestStream.Close();
                }
                else
                {
                    // Without data, the POST is sent with an empty body and Content-Length 0.
                    request.ContentLength = 0;
                }
                //连接并获取响应
                HttpWebResponse response = null;
                try
                {
                    // 发送请求并获取响应
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException wex)
                {
                    // For 4xx and 5xx answers, GetResponse throws, but the exception carries the
                    // response, so the status and body are still read. When no response exists,
                    // this is null and the header access below throws into the outer catch.
                    response = (HttpWebResponse)wex.Response;
                }
                //获取响应Header
                Dictionary<string, string> dicHeaders = new Dictionary<string, string>();
                for (int i = 0; i < response.Headers.Count; i++)
                {
                    string sKey = response.Headers.GetKey(i);
                    string sValues = response.Headers.Get(i);
                    dicHeaders.Add(sKey, sValues);
                }
                //获取cookies
                string sCookie = response.Headers.Get("Set-Cookie");
                //获取状态
                string statecode = ((int)response.StatusCode).ToString();
  
                List<BgBrowserRetCookieModelEx> rcookies = new List<BgBrowserRetCookieModelEx>();
                //HTTP请求返回的Cookie
                if (!string.IsNullOrEmpty(sCookie))
                {
                    CookieHelper ch = new CookieHelper();
                    rcookies = ch.GetCookieModelFromString(sCookie);
                }
                string strData = string.Empty;
                Stream stream;
                // The body stream is wrapped according to the Content-Encoding header;
                // ToUpperInvariant makes "gzip" and "GZIP" match alike.
                switch (response.ContentEncoding.ToUpperInvariant())
                {
                    case "GZIP":
                        stream = new System.IO.Compression.GZipStream(response.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress);
                        break;
                    case "DEFLATE":
                        stream = new System.IO.Compression.DeflateStream(response.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress);
                        break;
                    default:
                        stream = response.GetResponseStream();
                        break;
                }
                // The body is always decoded as UTF-8, whatever charset the response declares;
                // disposing the reader also closes the stream.
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    strData = reader.ReadToEnd();
                }
                //获取包装返回头到返回结果中
                Dictionary<string, string> resHeaders = new Dictionary<string, string>();
                // This second header copy is stored directly on resHeaders, while dicHeaders is
                // only serialized into the data string.
                foreach (string key in response.Headers.Keys)
                {
                    resHeaders.Add(key, response.Headers[key]);
                }
                // data is a JSON string whose Headers field is itself a nested JSON string.
                var rstData = new ReturnModel
                {
                    status = statecode,
                    resHeaders = resHeaders,
                    resData = strData,
                    data = JsonConvert.SerializeObject(new ReturnData { Headers = JsonConvert.SerializeObject(dicHeaders), cookies = sCookie, cookieObjects = rcookies, result = strData, statuscode = statecode })
                };
                // Code 0 means the exchange completed, even when the HTTP status is an error, so
                // callers must check status.
                return new ResultModel.Result<ReturnModel>(0, rstData, "PostHttp成功");
            }
            catch (Exception ex)
            {
                // The "400" here is fixed text, not a status returned by the server.
                var rstData = new ReturnModel
                {
                    status = "400",
                    data = ex.ToString()
                };
                return new ResultModel.Result<ReturnModel>(-1, rstData, "PostHttp异常");
            }
        }
    }
}
