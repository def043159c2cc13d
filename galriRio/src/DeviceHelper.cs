/*
 * Detects the attached tax device, reads its identity from the local certificate service and
 * publishes the result to the SystemInfo singleton and a JSON file. ReadDevice asks CallDT for the
 * disk type, handles 0 (none) and -1 (several) at once with status 0 and 2, and passes any other
 * type to CheckDevice. CheckDevice confirms the matching driver flag. When a certain process is
 * running and the service reports the expected version, it reads the taxpayer ID, organisation
 * name and device number through ClientCodeHelper, trims the number and reports status 1. Results
 * go through ModifiedJsonAndInfo, which holds the update rules for the shared state.
 */
using dalvoraHelperCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using ResultModel;

namespace galriRio
{
    public class DeviceHelper
    {
        /// <summary>
        /// These hold the last values read in CheckDevice; they are assigned only on the
        /// matching-version path, so otherwise they keep earlier values.
        /// </summary>
        private string TaxpayerId;
        private string OrgName;
        private string TaxNo;
        CallDT callDT = new CallDT();
        jsonHelper jsonHelper = new jsonHelper();
        ClientCodeHelper clientCodeHelper = new ClientCodeHelper();
        UploadLogHelper uploadLogHelper = new UploadLogHelper();

        public void ReadDevice()
        {
            int diskType = callDT.GetTaxDiskType();

            // 如果税盘类型为0
            if (diskType == 0)
            {
                LogHelper.WriteLog("diskType为0，未插入税盘");
                // Status 0 here means no usable device; the same 0 later also marks a missing
                // driver or a failed read, 2 marks several devices and 1 a successful read.
                ModifiedJsonAndInfo(string.Empty, string.Empty, string.Empty, 0);
                return;
            }

            // 如果税盘类型为-1
            if (diskType == -1)
            {
                LogHelper.WriteLog("diskType为-1，插入多个税盘");
                ModifiedJsonAndInfo(string.Empty, string.Empty, string.Empty, 2);
                return;
            }

            // 其他税盘类型
            LogHelper.WriteLog("diskType为" + diskType + ",开始读取税盘信息");
            CheckDevice(diskType);

        }

        // 定义检查设备的方法
        private void CheckDevice(int diskType)
        {
            // Driver flags are fetched once for every case, and each case tests only the field for
            // its own type; for example, types 2 and 4 both depend on Skp being 1.
            ResultModel.Result<ResultModel.DriverModel> result = callDT.GetSKSBDriverTask("");

            bool isDriver = false;

            // 根据不同的设备类型进行检查
            switch (diskType)
            {
                case 1:
                    if (result.data.Jsp == 1)
                    {
                        // 金税盘相关的操作
                        LogHelper.WriteLog("税盘类型为金税盘");
                        isDriver = true;
                    }
                    break;
                case 2:
                    if (result.data.Skp == 1)
                    {
                        LogHelper.WriteLog("税盘类型为税控盘");
                        isDriver = true;
                    }
                    break;
                case 3:
                    if (result.data.Ukey != "0")
                    {
                        LogHelper.WriteLog("税盘类型为税务UKey");
                        isDriver = true;
                    }
                    break;
                case 4:
                    if (result.data.Skp == 1)
                    {
                        LogHelper.WriteLog("税盘类型为税控钥匙");
                        isDriver = true;
                    }
                    break;
                case 6:
                    if (result.data.WatchData != "0")
                    {
                        LogHelper.WriteLog("税盘类型为握奇钥匙");
                        isDriver = true;
                    }
                    break;
                // Unknown types leave isDriver false, so they end in the no-driver branch with
                // status 0.
                default:
                    LogHelper.WriteLog("未识别的税盘类型");
                    break;
            }

            if (isDriver)
            {
                // If the process is absent, nothing is written: SystemInfo and the JSON file keep
                // their previous values, and the same holds when the version string does not
                // match.
                if (Process.GetProcessesByName("CHINATAX").Count() > 0)
                {
                    //如果进程存在,则执行操作
                    try
                    {
                        string versionRet = clientCodeHelper.GetClientCodeVersion();
                        if (versionRet == "1.4")
                        {
                            LogHelper.WriteLog("连接税务证书平台成功，版本号："+ versionRet);
                            // Type 3 reads through the UKey container, and every other
                            // driver-backed type reads with isUkey false and provider type 1.
                            if (diskType == 3)
                            {
                                TaxpayerId = clientCodeHelper.GetClientCodeCertInfo(71, true);//纳税人识别号
                                OrgName = clientCodeHelper.GetClientCodeCertInfo(27, true);//单位名称
                                // Example: a reply "AB12-34" loses its first two characters to
                                // become "12-34", and removing the hyphen gives "1234"; replies
                                // shorter than two characters are kept as they are.
                                TaxNo = clientCodeHelper.GetClientCodeCertInfo(70, true).Length >= 2 ? clientCodeHelper.GetClientCodeCertInfo(70, true).Substring(2).Replace("-", "") : clientCodeHelper.GetClientCodeCertInfo(70, true); //税号
                            }
                            else
                            {
                                string clientTaxpayerId = clientCodeHelper.GetClientCodeCertInfo(71, false);
                                string clientOrgName = clientCodeHelper.GetClientCodeCertInfo(27, false);
                                string clientTaxNo = clientCodeHelper.GetClientCodeCertInfo(70, false);

                                // Null or empty replies become empty strings, so the later Length
                                // check and the comparison in ModifiedJsonAndInfo work on strings.
                                TaxpayerId = string.IsNullOrEmpty(clientTaxpayerId) ? String.Empty : clientTaxpayerId;
                                OrgName = string.IsNullOrEmpty(clientOrgName) ? String.Empty : clientOrgName;
                                TaxNo = string.IsNullOrEmpty(clientTaxNo) ? String.Empty :clientTaxNo.Length >= 2 ? clientTaxNo.Substring(2).Replace("-", "") : clientTaxNo;
                            }

                            // Only the last 12 characters are kept, so a 15-character number loses
                            // its first three.
                            if (TaxNo.Length > 12)
                            {
                                TaxNo = TaxNo.Substring(TaxNo.Length - 12);
                            }

                            ModifiedJsonAndInfo(TaxpayerId, OrgName, TaxNo, 1);
                            string msg = "获取税盘信息成功，税号：" + TaxpayerId + "，企业名称："+ OrgName + "，盘号："+ TaxNo;
                            LogHelper.WriteLog(msg);
                            uploadLogHelper.UploadLog(msg, "Info");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception during the reads resets the state to status 0 with empty
                        // fields; because the ID is empty, no JSON is written, so the file keeps
                        // its last contents.
                        LogHelper.ErrorLog("CheckDevice异常：", ex);
                        uploadLogHelper.UploadLog("CheckDevice异常：" + ex.Message, "Error");
                        ModifiedJsonAndInfo(string.Empty, string.Empty, string.Empty, 0);
                    }
                }
            }
            else
            {
                LogHelper.WriteLog("未检测到税盘驱动");
                ModifiedJsonAndInfo(string.Empty, string.Empty, string.Empty, 0);
            }
        }

        /// <summary>
        /// isDriverInstalled carries the status code 0, 1 or 2 rather than a true/false flag.
        /// </summary>
        private void ModifiedJsonAndInfo(string TaxpayerId, string OrgName, string TaxNo, int isDriverInstalled)
        {
            // Shared state is updated when the taxpayer ID or the driver state changes, so a new
            // driver state with the same ID (e.g. several disks while none was read) is recorded.
            if (TaxpayerId != SystemInfo.Instance.TaxpayerId || isDriverInstalled != SystemInfo.Instance.DriverInstalled)
            {
                // All four fields are replaced together, so a change only in OrgName or TaxNo,
                // with the same ID and status, is not stored.
                SystemInfo.Instance.TaxpayerId = TaxpayerId;
                SystemInfo.Instance.OrgName = OrgName;
                SystemInfo.Instance.TaxNo = TaxNo;
                SystemInfo.Instance.DriverInstalled = isDriverInstalled;
            }            

            // JSON is written for every non-empty taxpayer ID, even when SystemInfo was unchanged;
            // resets to empty values never reach the file.
            if (!string.IsNullOrEmpty(TaxpayerId))
            {
                jsonHelper.WriteJson(new Dictionary<string, object>
                {
                    { "TaxpayerId", TaxpayerId },
                    { "OrgName", OrgName },
                    { "TaxNo", TaxNo },
                    { "isDriverInstalled", isDriverInstalled }
                });
            }
        }
    }
}
