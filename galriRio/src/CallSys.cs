using System;
using System.Collections.Generic;
using System.Diagnostics;
using dalvoraHelperCommon;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace galriRio
{
    /// <summary>
    /// 系统相关：环境参数、启动/结束程序、打开旧版、开票软件路径、写token、下载
    /// </summary>
    public class CallSys
    {
        public ResultModel.Result<string> GetEnvParams()
        {
            EnvModel env = new EnvModel
            {
                ip = SystemInfo.Instance.LocalIP,
                clientVersion = SystemInfo.Instance.UpdateVersion,
                resolution = SystemInfo.Instance.Resolution,
                operatingSystem = SystemInfo.Instance.SystemOperating,
                deviceId = SettingInfo.Instance.DeviceId,
                helperVersion = SystemInfo.Instance.jxHelperVersion,
                NetStatus = SystemInfo.Instance.NetStatus
            };
            return new ResultModel.Result<string>(0, JsonConvert.SerializeObject(env), "获取环境参数成功");
        }

        public ResultModel.Result<string> execFileTask(SysData a)
        {
            try
            {
                Process p = Process.Start(a.path, a.args ?? "");
                return new ResultModel.Result<string>(0, p == null ? "" : p.Id.ToString(), "执行成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "执行异常");
            }
        }

        /// <summary>
        /// 结束名为data.name的进程（可带.exe）
        /// </summary>
        public ResultModel.Result<string> taskkillTask(SysData a)
        {
            try
            {
                string name = a.name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? a.name.Substring(0, a.name.Length - 4) : a.name;
                Process[] processes = Process.GetProcessesByName(name);
                foreach (Process p in processes)
                {
                    p.Kill();
                    p.WaitForExit();
                }
                return new ResultModel.Result<string>(0, processes.Length.ToString(), "结束进程成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "结束进程异常");
            }
        }

        public ResultModel.Result<string> openOldAppTask()
        {
            try
            {
                Process.Start(SystemInfo.Instance.ExplorerUrl);
                return new ResultModel.Result<string>(0, SystemInfo.Instance.ExplorerUrl, "打开成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "打开异常");
            }
        }

        /// <summary>
        /// 开票软件（税务UKey版）的安装目录
        /// </summary>
        public ResultModel.Result<string> getEqjsPathTask()
        {
            try
            {
                var keyString = (Environment.Is64BitOperatingSystem
                    ? @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\增值税发票开票软件（税务UKey版）_is1"
                    : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\增值税发票开票软件（税务UKey版）_is1");
                using (var key = Registry.CurrentUser.OpenSubKey(keyString, false) ?? Registry.LocalMachine.OpenSubKey(keyString, false))
                {
                    string path = key?.GetValue("InstallLocation") as string;
                    return string.IsNullOrEmpty(path)
                        ? new ResultModel.Result<string>(-1, "", "未安装开票软件")
                        : new ResultModel.Result<string>(0, path, "获取成功");
                }
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "获取异常");
            }
        }

        public ResultModel.Result<string> WriteToken(SysData a)
        {
            try
            {
                new jsonHelper().WriteJson(new Dictionary<string, object> { { "token", a.token } });
                return new ResultModel.Result<string>(0, "", "写入token成功");
            }
            catch (Exception ex)
            {
                return new ResultModel.Result<string>(-1, ex.ToString(), "写入token异常");
            }
        }

        public ResultModel.Result<string> downloadTaskResult(SysData a)
        {
            return new CallDriver().DownloadDriverTask(new DriverData { url = a.url, path = a.path });
        }
    }
}
