using System;
using System.IO;
using System.Net;
using System.Text;

namespace dalvoraHelperCommon
{
    /// <summary>
    /// 后台接口请求
    /// </summary>
    public class WebApiHelper
    {
        /// <summary>
        /// GET请求，返回响应内容；query为 a=1&amp;b=2 形式
        /// </summary>
        public static string HttpGet(string url, string query)
        {
            // query is appended after "?" exactly as given, with no encoding. A null or empty
            // query requests url alone.
            var request = (HttpWebRequest)WebRequest.Create(string.IsNullOrEmpty(query) ? url : url + "?" + query);
            request.Method = "GET";
            // 15000 ms is 15 seconds.
            request.Timeout = 15000;
            return ReadResponse(request);
        }

        /// <summary>
        /// POST JSON请求，返回响应内容
        /// </summary>
        public static string HttpPost(string url, string json)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = 15000;
            request.ContentType = "application/json;charset=UTF-8";
            // A null json posts an empty body instead of throwing.
            byte[] body = Encoding.UTF8.GetBytes(json ?? string.Empty);
            using (Stream s = request.GetRequestStream())
            {
                s.Write(body, 0, body.Length);
            }
            return ReadResponse(request);
        }

        private static string ReadResponse(HttpWebRequest request)
        {
            // GetResponse throws WebException for error status codes, so callers get an exception
            // instead of the error body.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
