/*
 * Queries a local HTTPS service for its version, for certificate fields and for a handshake value,
 * each through one POST with a JSON body whose fields depend on whether a UKey container is used.
 * Each method posts, treats either sentinel reply as no answer and returns null, and otherwise
 * deserializes into a model type and returns one of its properties. Failures are uploaded through
 * UploadLogHelper, written to the local error log and returned as null, so callers must handle
 * null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp.Serializers;
using System;
using ResultModel;

namespace galriRio
{
    public class ClientCodeHelper
    {
        /// <summary>
        /// Shared by the catch blocks of all three methods for remote error logging.
        /// </summary>
        UploadLogHelper uploadLogHelper = new UploadLogHelper();
        public string GetClientCodeVersion()
        {
            try
            {
                string url = "https://127.0.0.1:28000/api/getVersion";
                // The version request is the only body here passed through EnvHelper.getSign
                // before posting; the certificate and handshake bodies are sent as built.
                string body = dalvoraHelperCommon.EnvHelper.getSign("{\"crosFlag\":\"0\"}");
                string result = HttpHelper.Post(url, body, true);
                // Either of these exact strings from HttpHelper.Post means there is no usable
                // reply, and returning early keeps that text away from the deserializer.
                if (result == "网络连接异常" || result=="402")
                {
                    return null;
                }
                // If the reply parses but has no version field, the property stays null and null
                // is returned without reaching the catch block.
                var ClientInfo = JsonConvert.DeserializeObject<ClientCodeModel>(result);
                return ClientInfo.version;
            }
            catch (Exception ex)
            {
                // Logging both remotely and locally and then returning null makes a thrown error
                // look the same to callers as an unreachable service.
                uploadLogHelper.UploadLog("获取GetClientCodeVersion设置失败：" + ex.Message, "Error");
                dalvoraHelperCommon.LogHelper.ErrorLog("获取GetClientCodeVersion设置失败", ex);
                return null;
            }
        }

        //taxpayer_id:纳税人识别号 org_name:单位名称
        public string GetClientCodeCertInfo(int certInfoNo,bool isUkey)
        {
            try
            {
                string url = "https://127.0.0.1:28000/api/readCertInfo";
                // The default body uses provider type 1 and sends certInfoNo as a quoted string,
                // for example 71 becomes "certInfoNo":"71".
                string body = "{\"certInfoNo\":\"" + certInfoNo.ToString() + "\",\"dwProvType\":\"1\"}";
                if (isUkey)
                {
                    // For a UKey the body is rebuilt rather than extended: the provider type
                    // becomes 2050 and a fixed container path is added.
                    string containerKeyId = "//SM2/SM2CONTAINER0002";
                     body = "{\"certInfoNo\":\"" + certInfoNo.ToString() + "\",\"dwProvType\":\"2050\",\"strContainer\":\""+containerKeyId+"\"}";
                }

                string result = HttpHelper.Post(url, body, true);
                if (result == "网络连接异常" || result == "402")
                {
                    return null;
                }
                var ClientInfo = JsonConvert.DeserializeObject<ClientCodeCertModel>(result);
                return ClientInfo.certInfo;
            }
            catch (Exception ex)
            {
                uploadLogHelper.UploadLog("获取GetClientCodeCertInfo设置失败：" + ex.Message, "Error");
                dalvoraHelperCommon.LogHelper.ErrorLog("获取GetClientCodeCertInfo设置失败", ex);
                return null;
            }
        }
        // 返回握手值clientHello
        public string GetClientHelloInfo(bool isUkey)
        {
            try
            {
                string url = "https://127.0.0.1:28000/api/clientHello";
                // The non-UKey handshake sends authType 0 with provider type 1, while the UKey
                // body drops authType and sends certInfoNo 0, provider type 2050 and the same
                // container path used for certificate reads.
                string body = "{\"authType\":\"0\",\"dwProvType\":\"1\"}";
                if (isUkey)
                {
                    string containerKeyId = "//SM2/SM2CONTAINER0002";
                    body = "{\"certInfoNo\":\"0\",\"dwProvType\":\"2050\",\"strContainer\":\"" + containerKeyId + "\"}";
                }

                string result = HttpHelper.Post(url, body, true);
                if (result == "网络连接异常" || result == "402")
                {
                    return null;
                }
                var ClientInfo = JsonConvert.DeserializeObject<ClientHelloModel>(result);
                return ClientInfo.clientHello;
            }
            catch (Exception ex)
            {
                uploadLogHelper.UploadLog("获取GetClientHelloInfo设置失败：" + ex.Message, "Error");
                dalvoraHelperCommon.LogHelper.ErrorLog("获取GetClientHelloInfo设置失败", ex);
                return null;
            }
        }
    }
}
