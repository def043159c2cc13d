/*
 * Sends an HTTP DELETE request described by a dynamic argument and packs the reply into a result
 * object. The argument supplies a url, an optional config whose headers are a JSON object, and
 * optional data sent as a UTF-8 body. Headers that HttpWebRequest accepts only through typed
 * properties are routed to those properties, and the rest are collected and added together. The
 * response is read with gzip or deflate decompression chosen from its Content-Encoding, and its
 * headers, cookies, body and status are serialized to JSON. Any exception yields code -1 with
 * status "400" and the exception as data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace galriRio
{
    public partial class CallHttp
    {
        public ResultModel.Result<ReturnModel> DeleteHttp(dynamic a)
        {
            try
            {
                // Both settings are process-wide static ServicePointManager values, so they affect
                // every later request in the process, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                //定义请求包
                HttpWebRequest http_request = (HttpWebRequest)WebRequest.Create(a.url);
                http_request.Method = "DELETE";

                //设置headers
                var headers = new WebHeaderCollection();
                if (a.config != null)
                {
                    // config.headers is converted to a string and parsed again so each entry can
                    // be iterated as a JSON property with Name and Value; a null config skips
                    // header handling entirely.
                    dynamic Headers = Newtonsoft.Json.JsonConvert.DeserializeObject(Convert.ToString(a.config.headers));
                    foreach (var each in Headers)
                    {
                        string key = each.Name as string;

                        // Restricted headers such as Accept, Content-Type or User-Agent throw if
                        // added to a header collection, so each is assigned through its
                        // HttpWebRequest property instead.
                        switch (key)
                        {
                            case "Accept":
                                http_request.Accept = each.Value;
                                break;
                            case "Connection":
                                // Only the exact value "keep-alive" has an effect; any other
                                // Connection value is dropped.
                                if (each.Value == "keep-alive")
                                {
                                    http_request.Headers.Add(HttpRequestHeader.KeepAlive, "TRUE");
                                }
                                break;
                            case "Content-Length":
                                // Whatever is set here is later overwritten by the body length or
                                // by 0, so the configured value never reaches the request.
                                http_request.ContentLength = each.Value;
                                break;
                            case "Content-Type":
                                http_request.ContentType = each.Value;
                                break;
                            case "Expect":
                                http_request.Expect = each.Value;
                                break;
                            case "Date":
                                http_request.Date = each.Value;
                                break;
                            case "Host":
                                http_request.Host = each.Value;
                                break;
                            case "If-Modified-Since":
                                http_request.IfModifiedSince = each.Value;
                                break;
                            case "Referer":
                                http_request.Referer = each.Value;
                                break;
                            case "Transfer-Encoding":
                                http_request.TransferEncoding = each.Value;
                                break;
                            case "User-Agent":
                                http_request.UserAgent = each.Value;
                                break;
                            case "Range":
                                // A Range entry is discarded and never reaches the request.
                                break;
                            case "Accept-Encoding":
                                // When the caller's Accept-Encoding mentions gzip, the framework
                                // is told to handle both gzip and deflate, and the caller's header
                                // text itself is not copied.
                                if (Convert.ToString(each.Value).Contains("gzip"))
                                {
                                    http_request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                                }

                                break;
                            default:
                                // Every other header goes into the separate collection, which is
                                // merged into the request in one call below.
                                headers.Add(each.Name, Convert.ToString(each.Value));
                                break;
                        }

                    }
                }
                http_request.Headers.Add(headers);

                //设置发送数据
                if (a.data != null)
                {
                    // ContentLength must be set before GetRequestStream is opened; a DELETE
                    // without data explicitly sends a zero length.
                    byte[] bytes = Encoding.UTF8.GetBytes(Convert.ToString(a.data));
                    http_request.ContentLength = bytes.Length;
                    Stream requestStream = http_request.GetRequestStream();
                    requestStream.Write(bytes, 0, bytes.Length);
                    requestStream.Close();
                }
                else
                {
                    http_request.ContentLength = 0;
                }

                //获取返回
                HttpWebResponse http_response = null;
                try
                {
                    http_response = (HttpWebResponse)http_request.GetResponse();
                }
                catch (WebException ex)
                {
                    // Non-success statuses arrive as a WebException; taking its Response lets the
                    // method report the server's status code and body instead of failing.
                    http_response = (HttpWebResponse)ex.Response;
                }

                Dictionary<string, string> responseHeaders = new Dictionary<string, string>();
                for (int i = 0; i < http_response.Headers.Count; i++)
                {
                    string headerKey = http_response.Headers.GetKey(i);
                    string headerValue = http_response.Headers.Get(i);
                    responseHeaders.Add(headerKey, headerValue);
                }
                // Set-Cookie is taken as a single string and, only when non-empty, parsed into
                // cookie models; otherwise the list stays empty.
                string cookies = http_response.Headers.Get("Set-Cookie");
                // The status is the numeric code as text, for example NotFound becomes "404".
                string statuscode = ((int)http_response.StatusCode).ToString();
                List<BgBrowserRetCookieModelEx> cookieObjects = new List<BgBrowserRetCookieModelEx>();
                if (!string.IsNullOrEmpty(cookies))
                {
                    CookieHelper cookieHelper = new CookieHelper();
                    cookieObjects = cookieHelper.GetCookieModelFromString(cookies);
                }

                string result = string.Empty;
                Stream responseStream;
                // The match is case-insensitive, so "gzip" and "GZip" both wrap the stream in a
                // GZipStream; unknown or empty encodings are read raw.
                switch (http_response.ContentEncoding.ToUpperInvariant())
                {
                    case "GZIP":
                        responseStream = new GZipStream(http_response.GetResponseStream(), CompressionMode.Decompress);
                        break;
                    case "DEFLATE":
                        responseStream = new DeflateStream(http_response.GetResponseStream(), CompressionMode.Decompress);
                        break;
                    default:
                        responseStream = http_response.GetResponseStream();
                        break;
                }
                // The reader detects a byte order mark and otherwise reads UTF-8; disposing it
                // also closes the wrapped response stream.
                using (StreamReader reader = new StreamReader(responseStream, true))
                {
                    result = reader.ReadToEnd();
                }

                // data is a JSON string of ReturnData, and Headers inside it is itself a JSON
                // string, so consumers must decode twice.
                ReturnModel json_ok = new ReturnModel
                {
                    status = statuscode,
                    data = Newtonsoft.Json.JsonConvert.SerializeObject(new ReturnData
                    {
                        Headers = Newtonsoft.Json.JsonConvert.SerializeObject(responseHeaders),
                        cookies = cookies,
                        cookieObjects = cookieObjects,
                        result = result,
                        statuscode = statuscode
                    })
                };
                return new ResultModel.Result<ReturnModel>(0, json_ok, "DeleteHttp成功");
            }
            catch (Exception e)
            {
                // Errors from any step, whether header conversion, writing the body or reading the
                // response, end here instead of propagating to the caller.
                ReturnModel json = new ReturnModel
                {
                    status = "400",
                    data = e
                };
                return new ResultModel.Result<ReturnModel>(-1, json, "DeleteHttp异常");
            }
        }
    }
}
