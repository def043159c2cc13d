/*
 * Gathers facts about the local Windows machine, mostly through WMI queries, the registry, network
 * APIs and child processes, and builds request signatures. Most instance lookups catch their own
 * exceptions, log them through LogHelper and return an empty string, null, "0.0" or 0 in place of
 * a value, so callers must treat those as "unknown". GetDeviceId combines GetCPUID, GetUUID and
 * GetLocalIP. GetLocalIP and GetmacAddresses parse the text that command-line tools print, through
 * RunApp and ExecuteInCmd. getSign uses GetTimestamp to stamp and sign a JSON body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace dalvoraHelperCommon
{
    public class EnvHelper
    {
        /// <summary>
        /// 得到设备标示
        /// </summary>
        /// <returns></returns>
        public string GetDeviceId()
        {
            // The three lookups run in parallel because each may block on WMI, a child process or
            // a network connect. The result is the md5 of their concatenation plus a random part.
            var CPUIDTask = Task.Factory.StartNew(() =>
            {
                return GetCPUID();
            });
            var UUIDTask = Task.Factory.StartNew(() =>
            {
                return GetUUID();
            });
            var IPTask = Task.Factory.StartNew(() =>
            {
                return GetLocalIP();
            });
            // Takes the first 10 characters of a GUID's hyphenated text, such as "3f2504e0-4".
            // Because this part is random, two calls on the same machine return different ids, so
            // a stable id exists only once it is stored, as SettingInfo does.
            var randomPart = Guid.NewGuid().ToString().Substring(0, 10);
            Task.WaitAll(CPUIDTask, UUIDTask, IPTask);
            // A null result, such as GetLocalIP failing or GetUUID finding no row, concatenates as
            // an empty string. The hash text is lowercased before it is returned.
            return HashHelper.HashData(Encoding.UTF8.GetBytes(CPUIDTask.Result + UUIDTask.Result + IPTask.Result + randomPart), "md5").ToLower();
        }

        /// <summary>
        /// 获取CPUID
        /// </summary>
        /// <returns></returns>
        public string GetCPUID()
        {
            try
            {
                // Only the first processor row is read. If there is no row, an empty string is
                // returned, and a null ProcessorId throws and is logged.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (ManagementObject mo in searcher.Get())
                {
                    return mo["ProcessorId"].ToString();
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog($"获取CPUID失败：", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取UUID
        /// </summary>
        /// <returns></returns>
        public string GetUUID()
        {
            string UUID = null;
            try
            {
                using (ManagementObjectSearcher ManagementObjectSearcherObj = new ManagementObjectSearcher(new SelectQuery("select * from Win32_ComputerSystemProduct")))
                {
                    // The loop keeps overwriting UUID, so the last row wins. If there are no rows,
                    // null is returned, not an empty string.
                    foreach (ManagementObject ManagementObjectObj in ManagementObjectSearcherObj.Get())
                    {
                        using (ManagementObjectObj)
                        {
                            UUID = ManagementObjectObj["UUID"].ToString();
                        }
                    }
                }
                return UUID;
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog($"获取UUID失败：", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取本机ip地址
        /// </summary>
        /// <returns></returns>
        public  string GetLocalIP()
        {
            //方法1：执行cmd获取ip
            var result = Regex.Match(RunApp("route", "print", false), @"0.0.0.0\s+0.0.0.0\s+(\d+.\d+.\d+.\d+)\s+(\d+.\d+.\d+.\d+)");
            if (result.Success)
            {
                return result.Groups[2].Value;
            }
            //未获取到，换一种方式
            try
            {
                // This fallback opens a TCP connection to a public host on port 80 and reads the
                // local address the OS chose for it. It needs outbound network access, and any
                // failure yields null.
                TcpClient tempClient = new TcpClient();
                tempClient.Connect("www.baidu.com", 80);
                string myIP = ((IPEndPoint)tempClient.Client.LocalEndPoint).Address.ToString();
                tempClient.Close();
                return myIP;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 执行Cmd命令
        /// </summary>
        /// <param name="filename">文件名</param>
        /// <param name="arguments">参数</param>
        ///  <param name="recordLog">记录日志</param>
        /// <returns></returns>
        public static string RunApp(string filename, string arguments, bool recordLog)
        {
            try
            {
                if (recordLog)
                {
                    Trace.WriteLine(filename + " " + arguments);
                }
                // UseShellExecute must be false for standard output to be redirected. Standard
                // error is not captured.
                Process proc = new Process();
                proc.StartInfo.FileName = filename;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.Arguments = arguments;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.Start();

                // Output is decoded with the system's ANSI code page.
                using (StreamReader sr = new StreamReader(proc.StandardOutput.BaseStream, Encoding.Default))
                {
                    //延时等待 结果
                    Task<string> output = sr.ReadToEndAsync();
                    // The child gets up to 10 s to write all its output. If it is still writing
                    // then, it is killed, and only what it wrote before then is read.
                    if (!output.Wait(10000))
                    {
                        proc.Kill();
                    }

                    string txt = output.Result;
                    sr.Close();
                    if (recordLog)
                    {
                        Trace.WriteLine(txt);
                    }
                    return txt;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                // On any exception, the message text is returned in place of output, so callers
                // such as GetLocalIP parse it like normal output.
                return ex.Message;
            }
        }

        /// <summary>
        /// 获取屏幕分辨率
        /// </summary>
        /// <returns></returns>
        public string GetResolution()
        {
            // This is the full bounds of the primary monitor only, including the taskbar area,
            // e.g. "1920x1080".
            int iWidth = Screen.PrimaryScreen.Bounds.Width;   // 屏幕宽度
            int iHeight = Screen.PrimaryScreen.Bounds.Height;
            return $"{iWidth}x{iHeight}";
        }

        /// <summary>
        /// 获取操作系统完整版本
        /// </summary>
        /// <returns></returns>

        public string GetOperatingSystem()
        {
            string windowsName = "";
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from Win32_OperatingSystem"))
            {
                // Only the first row's Caption is used, and "" is returned if there is none. There
                // is no try block here, so WMI errors reach the caller.
                foreach (ManagementObject baseObject in mos.Get())
                {
                    windowsName = baseObject["Caption"].ToString();
                    break;
                }
            }
            return windowsName;
        }
        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <returns></returns>
        public static string GetTimestamp()
        {
            // Milliseconds since the Unix epoch in UTC.
            TimeSpan ts = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1);
            // The fraction is dropped, e.g. 1234.5 gives "1234", whatever the system's decimal separator.
            return ts.TotalMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture).Split('.')[0];
        }

        public static string getSign(string json = "")
        {
            // Builds "timestamp=T&k1=v1&k2=v2" with the timestamp always first and the body's
            // top-level keys after it in sorted order. It hashes that string with md5 and returns
            // the body with "timestamp" and "sign" added. Example: body {"b":2,"a":"x"} at T=1000
            // signs "timestamp=1000&a=x&b=2". An empty body signs "timestamp=1000".
            var timestamp = GetTimestamp();
            var md5ParamStr = "timestamp=" + timestamp + "&";
            Dictionary<string, object> objs;
            if (!string.IsNullOrEmpty(json))
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                // The JSON must be an object. An array deserializes to object[] and the cast
                // throws.
                objs = (Dictionary<string, object>)js.DeserializeObject(json);
                // Keys are ordered with the default string comparer.
                objs = objs.OrderBy(o => o.Key).ToDictionary(p => p.Key, p => p.Value);
                foreach (var kv in objs)
                {
                    // Null values are left out of the signed string but still appear in the
                    // returned JSON.
                    if (kv.Value != null)
                    {
                        md5ParamStr = md5ParamStr + kv.Key + "=" + kv.Value.ToString() + "&";
                    }
                }
            }
            else
            {
                objs = new Dictionary<string, Object>();
            }

            // Drops the trailing "&". The string always holds at least the timestamp pair, so it
            // is never empty here.
            md5ParamStr = md5ParamStr.Substring(0, md5ParamStr.Length - 1);

            md5ParamStr = HashHelper.HashData(Encoding.UTF8.GetBytes(md5ParamStr), "md5");
            // If the body already has a "timestamp" or "sign" key, Add throws ArgumentException.
            objs.Add("timestamp", timestamp);
            objs.Add("sign", md5ParamStr);
            return JsonConvert.SerializeObject(objs);
        }

        public bool PortInUse(int port)
        {
            // Only active TCP listeners count. UDP ports and outbound connections are not checked.
            bool inUse = false;
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();
            foreach (IPEndPoint endPoint in ipEndPoints)
            {
                if (endPoint.Port == port)
                {
                    inUse = true;
                    break;
                }
            }
            return inUse;
        }

        public int GetPort()
        {
            bool found = false;
            // Tries 13661 through 13665 in turn and returns the first port with no listener. If
            // all five are taken, 13665 in use raises the counter to 13666 and 0 is returned.
            int PORT_FROM = 13661;
            do
            {
                if (PortInUse(PORT_FROM))
                {
                    PORT_FROM = PORT_FROM + 1;
                    if (PORT_FROM > 13665)
                    {
                        return 0;
                    }
                }
                else
                {
                    found = true;
                }
            } while (found == false);

            return PORT_FROM;
        }

        /// <summary>
        /// 检索有关系统上安装的.NET Framework的信息
        /// </summary>
        /// <returns></returns>
        public Version GetFrameworkVersion()
        {
            Version minVersion = new Version("0.0");
            try
            {
                // Uses the 32-bit registry view. The Release DWORD under v4\Full identifies 4.5
                // and later.
                using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    if (ndpKey != null && ndpKey.GetValue("Release") != null)
                    {
                        // A Release value that is not a DWORD makes this cast throw. That is
                        // caught below, giving "0.0".
                        minVersion = new Version(CheckFor45PlusVersion((int)ndpKey.GetValue("Release")));
                    }
                    else
                    {
                        using (RegistryKey clientKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client\"))
                        {
                            // Without a Release value, 4.0 is reported only when both the Client
                            // and Full keys carry an Install value.
                            if (clientKey != null && clientKey.GetValue("Install") != null && ndpKey != null && ndpKey.GetValue("Install") != null)
                            {
                                minVersion = new Version("4.0");
                            }
                            else
                            {
                                minVersion = new Version("0.0");
                            }
                        }
                    }
                }
                return minVersion;
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog($"获取Framework版本失败：", ex);
                return minVersion;
            }

        }

        /// <summary>
        /// .NET framework版本判断
        /// </summary>
        /// <param name="releaseKey"></param>
        /// <returns></returns>
        private string CheckFor45PlusVersion(int releaseKey)
        {
            // Thresholds are checked from highest to lowest and the first match wins. For example,
            // 461814 fails the 533320 and 528040 tests, then passes 461808 and gives "4.7.2".
            if (releaseKey >= 533320)
            {
                return "4.8.1";

            }
            if (releaseKey >= 528040)
            {
                return "4.8";

            }
            if (releaseKey >= 461808)
            {
                return "4.7.2";

            }
            if (releaseKey >= 461308)
            {
                return "4.7.1";

            }
            if (releaseKey >= 460798)
            {
                return "4.7";

            }
            if (releaseKey >= 394802)
            {
                return "4.6.2";

            }
            if (releaseKey >= 394254)
            {
                return "4.6.1";

            }
            if (releaseKey >= 393295)
            {
                return "4.6";

            }
            if (releaseKey >= 379893)
            {
                return "4.5.2";

            }
            if (releaseKey >= 378675)
            {
                return "4.5.1";

            }
            if (releaseKey >= 378389)
            {
                return "4.5";

            }
            // Values below 378389, including 0, map to "0.0".
            return "0.0";
        }

        /// <summary>
        /// 查询物理内存大小
        /// </summary>
        /// <returns>单位：GB</returns>
        public string GetMemorySize()
        {
            try
            {
                long MemSize = 0;

                //WMI类
                try
                {
                    var mc = new ManagementClass("Win32_PhysicalMemory");//WMI类
                    var moc = mc.GetInstances();
                    foreach (ManagementObject mo in moc)
                    {
                        // Capacity is in bytes and is summed over every installed memory module.
                        MemSize += long.Parse(mo.Properties["Capacity"].Value.ToString());
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.ErrorLog("GetMemorySize内部报错：", ex);
                    // A WMI failure is logged and reported as "0GB" rather than "".
                    MemSize = 0;
                }

                // The division is integer division, done before the conversion, so fractions are
                // lost. 12884901888 bytes gives 12 ("12GB"), and 1.5 GiB gives "1GB".
                var numGb = Convert.ToDouble(MemSize / 1024 / 1024 / 1024);

                return numGb.ToString() + "GB";
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("GetMemorySize报错：", ex);
                return "";
            }
        }
        /// <summary>
        ///  获取服务器MAC地址
        /// </summary>
        /// <returns></returns>
        public string GetmacAddresses()
        {
            try
            {
                // itemList holds physical addresses seen in the current ipconfig section, and
                // results holds the ones kept. The parsing compares English labels from ipconfig
                // /all and reads each value from character 36 of the trimmed line.
                List<string> itemList = new List<string>();
                List<string> results = new List<string>();
                //用cmd 执行指令获取mac数组
                var macC = ExecuteInCmd("chcp 437&&ipconfig/all");
                // Split output by lines and parse per adapter
                var result = macC.Split(
                    Environment.NewLine.ToCharArray(),
                    StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Trim());

                foreach (var line in result)
                {
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }

                    if (line.StartsWith("Physical Address"))
                    {
                        // A "Physical Address" line shorter than 36 characters makes Substring
                        // throw, and the whole method then returns an empty string.
                        itemList.Add(line.Substring(36));
                    }
                    else if (line.StartsWith("DNS Servers"))
                    {
                        // If the DNS Servers line holds an IPv6 address, clear the list of physical addresses collected so far.
                        if (line.Length > 36 && line.Substring(36).Contains("::"))
                        {
                            itemList.Clear();
                        }
                    }
                    else if (itemList.Count > 0 && line.StartsWith("NetBIOS") && line.Contains("Enabled"))
                    {
                        // NetBIOS over TCP/IP enabled - take the last physical address in our list and add it to our results.
                        results.Add(itemList.Last());
                    }
                }
                // ipconfig writes addresses with hyphens, so two adapters give a string like
                // "AA-BB-CC-DD-EE-FF:11-22-33-44-55-66".
                return string.Join(":", results);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("GetmacAddresses报错：", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// 执行cmd命令
        /// </summary>
        /// <param name="cmdline"></param>
        /// <returns></returns>
        public static string ExecuteInCmd(string cmdline)
        {
            using (Process process = new Process())
            {
                // Starts an interactive cmd.exe and feeds the command through standard input,
                // rather than passing it as an argument.
                process.StartInfo.FileName = "C:\\Windows\\System32\\cmd.exe";//要执行的程序名称
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;

                process.Start();
                process.StandardInput.AutoFlush = true;
                // The appended "&exit" makes cmd quit after the command, which lets ReadToEnd
                // reach end of stream instead of waiting forever.
                process.StandardInput.WriteLine(cmdline + "&exit");
                // Everything cmd writes to standard output is returned, not only the command's own
                // output, so callers pick lines by prefix.
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();
                return result;
            }
        }
        /// <summary>
        /// 获取BIOS序列号
        /// </summary>
        /// <returns></returns>
        public string GetBiosInfo()
        {
            try
            {
                var mc = new ManagementClass("Win32_BIOS");
                var moc = mc.GetInstances();
                string strReturn = null;
                // Only the first BIOS row is read, since both branches break. A null SerialNumber
                // throws and yields "".
                foreach (var o in moc)
                {
                    var mo = (ManagementObject)o;
                    strReturn = mo.Properties["SerialNumber"].Value.ToString();
                    // Serial numbers longer than 50 characters are cut to their first 50.
                    if (string.IsNullOrEmpty(strReturn) == false && strReturn.Length > 50)
                    {
                        strReturn = strReturn.Substring(0, 50);
                        break;
                    }
                    break;
                }
                return strReturn;
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("GetBiosInfo报错：", ex);
                return "";
            }
        }
    }
}
