/*
 * Turns certificate-helper calls into ResultModel results for two tasks: reading the certificate
 * holder text, and producing a client signature for a server login exchange. ReadCATask decodes
 * the Splitchar-joined string from CAHelper.GetCertInfo. GetCASignDataTask runs PIN login,
 * certificate export, date check, server-signature check and signing in that order, and it stops
 * at the first failure with a code from 402 to 406. Exceptions are mapped to 401 or 400 by their
 * message text.
 */
namespace galriRio
{
    using System;
    using System.Linq;
    using dalvoraHelperCommon;
    using XTXAppCOMLib;
    using Newtonsoft.Json;

    public class CallCA
    {
        /// <summary>
        /// Separator between message and code in CAHelper.GetCertInfo results, so it must not
        /// appear inside those messages, because ReadCATask splits on it.
        /// </summary>
        public static char Splitchar = '▓';

        private CAHelper _caHelper;

        //读取CA登录信息
        public ResultModel.Result<string> ReadCATask(object a)
        {
            try
            {
                // A new helper, and so a new COM object, is created on every call here, unlike
                // GetCASignDataTask, which reuses the cached one.
                CAHelper caHelper = new CAHelper();
                string caInfo = caHelper.GetCertInfo();
                // A leading Splitchar marks success with code 0; otherwise the text has the form
                // message, Splitchar, code, so "…▓402" gives 402 as the first argument and the
                // message as the third.
                if (caInfo.StartsWith(Splitchar.ToString()))
                {
                    return new ResultModel.Result<string>(0, caInfo.TrimStart(Splitchar), "");
                }
                else
                {
                    var result = caInfo.Split(Splitchar);
                    return new ResultModel.Result<string>(int.Parse(result[1]), null, result[0]);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private CAHelper GetCAHelper
        {
            // Creates the helper on first use and keeps it for the life of this CallCA, so later
            // calls share one COM object.
            get { return _caHelper ?? (_caHelper = new CAHelper()); }
        }
    //获取CA签名数据
    public ResultModel.Result<string> GetCASignDataTask(object input)
        {
            try
            {
                // Input members are bound at run time, so a missing caPassword, serverCert,
                // serverRandom or serverPacket throws, and the catch below reports that as code
                // 400.
                dynamic inputData = input;
                string caPassWord = inputData.caPassword;
                string serverCert = inputData.serverCert;
                string serverRandom = inputData.serverRandom;
                string serverPacket = inputData.serverPacket;

                string certId = this.GetCAHelper.GetCertID();
                if (string.IsNullOrEmpty(certId))
                    return new ResultModel.Result<string>(402, "", "请插入CA证书");
                //校验证书密码
                bool pinVerified = this.GetCAHelper.VerifyUserPIN(certId, caPassWord);
                if (!pinVerified)
                {
                    // Reached only after a failed login; it reads how many PIN attempts remain so
                    // the message can report them.
                    int retryCount = this.GetCAHelper.GetUserPINRetryCount(certId);
                    // With fewer than 3 attempts left, the message adds a warning that the
                    // certificate locks when the count reaches 0.
                    if (retryCount < 3)
                        return new ResultModel.Result<string>(403, "", "校验证书密码失败!您还有" + retryCount.ToString() + "次机会重试!证书密码验证剩余0次时，证书将会锁死且只能到税务大厅解锁，请谨慎输入！");
                    else
                        return new ResultModel.Result<string>(403, "", "校验证书密码失败!您还有" + retryCount.ToString() + "次机会重试!");
                }
                //导出用户签名证书
                string userCertBase64Str = this.GetCAHelper.ExportUserSignCert(certId);
                //验证证书
                bool success = this.GetCAHelper.CheckValid(userCertBase64Str);
                if (!success)
                    return new ResultModel.Result<string>(404, "", "证书验证失败");
                //验证服务器端签名
                bool isServer = this.GetCAHelper.VerifySignedData(serverCert, serverRandom, serverPacket);
                if (!isServer)
                    return new ResultModel.Result<string>(405, "", "验证服务器端信息失败");
                string signedData = this.GetCAHelper.SignedData(certId, serverRandom);
                if (signedData == null || signedData == "")
                    return new ResultModel.Result<string>(406, "", "客户端签名失败");
                // The success payload is a CAModel serialized to JSON, carrying the certificate
                // ID, the client signature and the exported certificate.
                return new ResultModel.Result<string>(0, JsonConvert.SerializeObject(new CAModel() { certid = certId, clientsigneddata = signedData, usercert = userCertBase64Str }), "操作成功");
            }
            catch (Exception e)
            {

                // Chooses 401 when the message contains the class-not-registered text raised when
                // COM creation fails; every other exception becomes 400.
                if (e.Message.Contains("没有注册类"))
                {
                    return new ResultModel.Result<string>(401, "", "未安装CA驱动");
                }
                else
                {

                    return new ResultModel.Result<string>(400, "", "电子税局CA登录异常");
                }
            }
        }
    }
    /// <summary>
    /// CA签名数据
    /// </summary>
    public class CAModel
    {
        /// <summary>
        /// The property names are lower-case, so the JSON keys come out exactly as written.
        /// </summary>
        public string certid { set; get; }
        public string clientsigneddata { set; get; }
        public string usercert { set; get; }
    }

}
