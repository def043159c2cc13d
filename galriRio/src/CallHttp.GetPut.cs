using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace galriRio
{
    public partial class CallHttp
    {
        public ResultModel.Result<ReturnModel> GetHttp(dynamic a)
        {
            // a must bind to ElectronHttpData at run time. A binding error is thrown from here,
            // outside SendHttp's catch.
            return SendHttp(a, "GET", "GetHttp");
        }

        public ResultModel.Result<ReturnModel> PutHttp(dynamic a)
        {
            return SendHttp(a, "PUT", "PutHttp");
        }

        private ResultModel.Result<ReturnModel> SendHttp(ElectronHttpData a, string method, string name)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(a.url);
                request.Method = method;
                // Redirects are not followed. A 3xx response is returned to the caller with its
                // headers and cookies.
                request.AllowAutoRedirect = false;
                if (a.config != null && a.config.headers != null)
                {
                    //受限的请求头通过属性设置
                    foreach (var header in JObject.Parse(Convert.ToString(a.config.headers)).Properties())
                    {
                        string val = Convert.ToString(header.Value);
                        switch (header.Name)
                        {
                            case "Accept": request.Accept = val; break;
                            case "Connection": if (val == "keep-alive") request.KeepAlive = true; break;
                            // A caller-supplied Content-Length is ignored because it is set from
                            // the body below.
                            case "Content-Length": break;
                            case "Content-Type": request.ContentType = val; break;
                            // DateTime.Parse throws on bad text, which sends the whole request
                            // into the outer catch.
                            case "Date": request.Date = DateTime.Parse(val); break;
                            case "Expect": request.Expect = val; break;
                            case "Host": request.Host = val; break;
                            case "If-Modified-Since": request.IfModifiedSince = DateTime.Parse(val); break;
                            case "Range": break;
                            case "Referer": request.Referer = val; break;
                            case "Transfer-Encoding": request.TransferEncoding = val; break;
                            case "User-Agent": request.UserAgent = val; break;
                            case "Accept-Encoding":
                                if (val.Contains("gzip")) request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                                break;
                            // Headers.Add throws for restricted names not matched above, which
                            // also ends in the outer catch.
                            default: request.Headers.Add(header.Name, val); break;
                        }
                    }
                }
                // GET never sends a body, even when data is given. PUT without data sends no body
                // and sets no length.
                if (method != "GET" && a.data != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(Convert.ToString(a.data));
                    request.ContentLength = body.Length;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException wex) when (wex.Response != null)
                {
                    response = (HttpWebResponse)wex.Response;
                }
                Dictionary<string, string> headers = new Dictionary<string, string>();
                for (int i = 0; i < response.Headers.Count; i++)
                {
                    // The indexer overwrites instead of throwing, although the keys are already
                    // distinct.
                    headers[response.Headers.GetKey(i)] = response.Headers.Get(i);
                }
                string cookies = response.Headers.Get("Set-Cookie");
                string statuscode = ((int)response.StatusCode).ToString();
                List<BgBrowserRetCookieModelEx> cookieObjects = new List<BgBrowserRetCookieModelEx>();
                if (!string.IsNullOrEmpty(cookies))
                {
                    cookieObjects = new CookieHelper().GetCookieModelFromString(cookies);
                }
                Stream stream = response.GetResponseStream();
                // With no Content-Encoding the raw stream is read unchanged.
                switch (response.ContentEncoding.ToUpperInvariant())
                {
                    case "GZIP": stream = new GZipStream(stream, CompressionMode.Decompress); break;
                    case "DEFLATE": stream = new DeflateStream(stream, CompressionMode.Decompress); break;
                }
                string result;
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    result = reader.ReadToEnd();
                }
                // resHeaders and resData expose the headers and body directly, next to the packed
                // data string.
                var rstData = new ReturnModel
                {
                    status = statuscode,
                    resHeaders = headers,
                    resData = result,
                    data = JsonConvert.SerializeObject(new ReturnData { Headers = JsonConvert.SerializeObject(headers), cookies = cookies, cookieObjects = cookieObjects, result = result, statuscode = statuscode })
                };
                return new ResultModel.Result<ReturnModel>(0, rstData, name + "成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<ReturnModel>(-1, new ReturnModel { status = "400", data = ex.ToString() }, name + "异常");
            }
        }
    }
}
