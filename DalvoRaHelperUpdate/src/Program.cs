/*
 * Starts the updater as a single instance: if another process with the same name runs from the
 * same executable path, its window is restored and brought forward and this process ends.
 * Otherwise, when the update package is missing at the configured zip path, it asks the update
 * service for package info using version, taxpayer id and device id. It then downloads the package
 * and checks its SHA-1 against the service's value, and passes that hash and "1" to the update
 * form. Each failing step of that download ends Main without opening the form. When the package
 * already exists, the form gets the command-line arguments.
 */
using DalvoRaHelperUpdate;
using dalvoraHelperCommon;
using galriRio;
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using Newtonsoft.Json;

namespace DalvoRaHelperUpdate
{
    static class Program
    {
        /// <summary>
        /// Assigned once in Main just before the message loop starts, and stays reachable through
        /// this static field.
        /// </summary>
        public static Frm_Upd frm_Upd;

        /// <summary>
        /// Posts the show command to the other process's window without waiting for it to handle
        /// it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Both calls must run before any window is created; SetCompatibleTextRenderingDefault
            // throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            //合法化控制判断
            Process instance = RunningInstance();

            // Null means no other copy of this executable is running, so this process does the
            // update work itself.
            if (instance == null)
            {
                // A fresh two-element array keeps the later args[0] and args[1] reads in range;
                // both stay null unless the download path below fills them.
                if (args.Length != 2)
                {
                    args = new string[2];
                    LogHelper.WriteLog("启动参数错误");
                }
#region 添加升级模块下载逻辑，补偿在之前版本中有升级模块下载异常，导致升级助手无法更新，此处做补偿处理
                UserActionHelper userAction = new UserActionHelper();
                string filePath = SystemInfo.Instance.ZipPath;
                // The compensating download runs only when no package file is present; an existing
                // file goes straight to the form.
                if (!File.Exists(filePath))
                {
                    try
                    {
                        LogHelper.WriteLog("升级包不存在，开始检测升级助手");
                        // Without this file beside the executable, Main returns silently and no
                        // form is shown.
                        if (!File.Exists(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "/portRecord.json"))
                        {
                            return;
                        }
                        // Falls back to the settings' taxpayer id when the system value is null or
                        // empty.
                        string taxId = string.IsNullOrEmpty(SystemInfo.Instance.TaxpayerId) ? SettingInfo.Instance.Nsrsbh : SystemInfo.Instance.TaxpayerId;
                        string deviceId = SettingInfo.Instance.DeviceId;
                        string nowVersion = SystemInfo.Instance.jxHelperVersion;

                        userAction.UpdateUserAction("星河简税助手", "升级模块补偿下载", "开始", string.Empty, string.Empty);

                        string upData = "Version=" + nowVersion + "&Nsrsbh=" + taxId + "&DeviceId=" + deviceId;
                        UpdateReturnDataModel returnData = JsonConvert.DeserializeObject<UpdateReturnDataModel>(WebApiHelper.HttpGet(SystemInfo.Instance.UpdateUrl + "api/dalvora/base/help/getjxplusHelperInfo", upData));
                        userAction.UpdateUserAction("星河简税助手", "升级模块补偿下载", "检查新版本", string.Empty, string.Empty);
                        if (returnData != null && returnData.data != null && !string.IsNullOrEmpty(returnData.data.url))
                        {
                            string fileUrl = returnData.data.url;
                            // Uppercased because the later != comparison is ordinal and
                            // case-sensitive.
                            string shaKey = returnData.data.sha1.ToUpper();
                            // 开始下载文件
                            DownloadHelper downloadHelper = new DownloadHelper();
                            int result;
                            try
                            {
                                LogHelper.WriteLog("启动下载，下载url：" + fileUrl);
                                result = downloadHelper.DownloadFile(fileUrl, filePath);
                            }
                            catch (Exception)
                            {
                                //切换http协议再次重试
                                try
                                {
                                    result = downloadHelper.DownloadFile(fileUrl.Replace("https", "http"), filePath);
                                }
                                catch (Exception ex2)
                                {
                                    LogHelper.ErrorLog("下载失败:", ex2);
                                    userAction.UpdateUserAction("星河简税助手", "升级模块补偿下载", "下载失败", ex2.Message, string.Empty);

                                    return;
                                }                              
                            }

                            // Zero is the only result treated as success; any other value deletes
                            // the file and ends Main.
                            if (result == 0)
                            {
                                #region SHA1_验签
                                // The whole downloaded file is read into memory to compute its
                                // hash.
                                string code = HashHelper.HashData(System.IO.File.ReadAllBytes(filePath), "sha1");
                                if (shaKey != code)
                                {
                                    LogHelper.WriteLog("接口sha1:" + shaKey + "，文件sha1:" + code + "，sha1验证失败");
                                    userAction.UpdateUserAction("星河简税助手", "升级模块补偿下载", "升级文件校验失败", string.Empty, string.Empty);

                                    //验证失败，删除文件
                                    File.Delete(filePath);
                                    return;
                                }
                                // The verified hash and "1" become the two form arguments in place
                                // of the blank ones.
                                args[0] = code;
                                args[1] = "1";
                                userAction.UpdateUserAction("星河简税助手", "升级模块补偿下载", "补偿成功", string.Empty, string.Empty);
                                #endregion
                            }
                            else
                            {
                                //下载失败，删除文件
                                File.Delete(filePath);
                                return;
                            }
                        }
                        else
                        {
                            LogHelper.WriteLog("未获取到此版本的升级信息");
                            userAction.UpdateUserAction("星河简税助手", "升级模块补偿下载", "未获取到新版本", string.Empty, string.Empty);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ErrorLog("升级模块补偿下载异常", ex);
                        userAction.UpdateUserAction("星河简税助手", "升级模块补偿下载", "业务逻辑异常", ex.Message, string.Empty);
                        return;
                    }
                }
#endregion
                // Application.Run blocks until this form closes.
                frm_Upd = new Frm_Upd(args[0], args[1]);
                Application.Run(frm_Upd);
            }
            else
            {
                HandleRunningInstance(instance);
            }
        }

        /// <summary>
        /// 调起已存在的实例
        /// </summary>
        /// <param name="instance"></param>
        private static void HandleRunningInstance(Process instance)
        {
            // 1 is SW_SHOWNORMAL, which restores the window if it was minimized.
            ShowWindowAsync(instance.MainWindowHandle, 1);
            SetForegroundWindow(instance.MainWindowHandle);
        }


        /// <summary>
        /// 获取正在运行实例
        /// </summary>
        /// <returns></returns>
        public static Process RunningInstance()
        {
            // Matches first by process name, then by executable path, so a same-named program
            // elsewhere is not treated as a running copy.
            Process current = Process.GetCurrentProcess();

            // The list includes this process itself, which the Id check below skips.
            Process[] Processes = Process.GetProcessesByName(current.ProcessName);
            //遍历正在有相同名字运行的例程
            foreach (Process process in Processes)
            {
                //忽略现有的例程
                if (process.Id != current.Id)
                {
                    //确保例程从EXE文件运行
                    if (Assembly.GetExecutingAssembly().Location.Replace("/", "\\")
                    == process.MainModule.FileName)
                    {
                        //返回另一个例程实例
                        return process;
                    }
                }

            }

            //没有其他的例程      
            return null;
        }
    }
}
