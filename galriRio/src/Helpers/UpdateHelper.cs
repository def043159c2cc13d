using System;
using dalvoraHelperCommon;
using Newtonsoft.Json;

namespace galriRio.Helpers
{
    /// <summary>
    /// 查询助手新版本
    /// </summary>
    public class UpdateHelper
    {
        /// <summary>
        /// 后台返回的升级信息；没有新版本或请求失败时data为空对象，不为null
        /// </summary>
        public UpdateReturnDataModel updateReturnData()
        {
            UpdateReturnDataModel returnData = null;
            try
            {
                string taxId = string.IsNullOrEmpty(SystemInfo.Instance.TaxpayerId) ? SettingInfo.Instance.Nsrsbh : SystemInfo.Instance.TaxpayerId;
                string upData = "Version=" + SystemInfo.Instance.jxHelperVersion + "&Nsrsbh=" + taxId + "&DeviceId=" + SettingInfo.Instance.DeviceId;
                returnData = JsonConvert.DeserializeObject<UpdateReturnDataModel>(WebApiHelper.HttpGet(SystemInfo.Instance.UpdateUrl + "api/dalvora/base/help/getjxplusHelperInfo", upData));
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("获取升级信息失败：", ex);
            }
            returnData = returnData ?? new UpdateReturnDataModel();
            returnData.data = returnData.data ?? new UpdateModel();
            return returnData;
        }
    }
}
