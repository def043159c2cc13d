using System;
using System.Threading;
using dalvoraHelperCommon;
using Newtonsoft.Json;

namespace galriRio
{
    /// <summary>
    /// 日志上传：后台发送，不抛异常
    /// </summary>
    public class UploadLogHelper
    {
        public void UploadLog(string msg, string level)
        {
            try
            {
                string json = JsonConvert.SerializeObject(new { deviceId = SettingInfo.Instance.DeviceId, nsrsbh = SettingInfo.Instance.Nsrsbh, level, msg, time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") });
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        WebApiHelper.HttpPost(SystemInfo.Instance.UpdateUrl + "api/dalvora/base/help/uploadLog", EnvHelper.getSign(json));
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ErrorLog("日志上传失败：", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("日志上传失败：", ex);
            }
        }
    }
}
