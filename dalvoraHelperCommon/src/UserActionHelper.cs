using System;
using Newtonsoft.Json;

namespace dalvoraHelperCommon
{
    /// <summary>
    /// 用户行为上报
    /// </summary>
    public class UserActionHelper
    {
        public void UpdateUserAction(string product, string module, string action, string detail, string extra)
        {
            Post(new { product, module, action, detail, extra });
        }

        public void UpdateUserActionNew(string product, string module, string version, string action, string detail)
        {
            Post(new { product, module, version, action, detail });
        }

        /// <summary>
        /// 带设备号、税号签名上报，失败只记日志
        /// </summary>
        private void Post(object userAction)
        {
            try
            {
                // The SystemInfo taxpayer ID is preferred. The Nsrsbh setting is used only when
                // that ID is null or empty.
                string taxId = string.IsNullOrEmpty(SystemInfo.Instance.TaxpayerId) ? SettingInfo.Instance.Nsrsbh : SystemInfo.Instance.TaxpayerId;
                // userAction is serialized twice, so the payload carries it as a JSON string
                // rather than as a nested object.
                string json = JsonConvert.SerializeObject(new { deviceId = SettingInfo.Instance.DeviceId, nsrsbh = taxId, userAction = JsonConvert.SerializeObject(userAction) });
                WebApiHelper.HttpPost(SystemInfo.Instance.UpdateUrl + "api/dalvora/base/help/userAction", EnvHelper.getSign(json));
            }
            catch (Exception ex)
            {
                // Reporting errors are logged and swallowed, so they never reach the caller.
                LogHelper.ErrorLog("用户行为上报失败：", ex);
            }
        }
    }
}
