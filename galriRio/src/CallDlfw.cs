/*
 * Starts, restarts and stops a network agent executable kept in a dlfw folder under the
 * application's base directory, and reports each outcome as a Result<string> of code (0 for
 * success, -1 for failure), detail text and a message. The start paths read the nsrsbh, areaCode
 * and sysName members of the dynamic argument, pass each through QuoteArgument, and append them
 * after fixed -client -loader -xysbh switches. Restart and close look up running instances by the
 * process name jxgj_NetProx rather than by the executable's file name. They kill each one and wait
 * for it to exit before counting what is left.
 */
using Microsoft.Win32;
using ResultModel;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace galriRio
{
    public class CallDlfw
    {
        /// <summary>
        /// 打开云安全代理
        /// </summary>
        /// <param name="aa"></param>
        /// <returns></returns>
        public Result<string> opendlfwTask(dynamic aa)
        {
            // If the agent file is missing, the check below returns a -1 result instead of letting
            // Start throw.
            string dlfwPath= AppDomain.CurrentDomain.BaseDirectory + @"dlfw\ClientNetworkAgent.exe";
            if (File.Exists(dlfwPath))
            {
                try
                {
                    Process p = new Process();
                    p.StartInfo.FileName = dlfwPath;
                    // Because aa is dynamic, its members are read at run time, so a missing member
                    // throws inside this try and comes back as a -1 result with the exception
                    // text.
                    p.StartInfo.Arguments = "-client -loader -xysbh " + QuoteArgument(aa.nsrsbh) + " " + QuoteArgument(aa.areaCode) + " " + QuoteArgument(aa.sysName);//客户端方式启动、以子进程方式启动、协议识别号、区域号、系统名
                    // Start returns once the process is launched and does not wait for it, so
                    // success here means only that the launch worked.
                    p.Start();

                    return new Result<string>(0, "", "打开云代理成功");
                }
                catch (Exception ex)
                {
                    return new Result<string>(-1, ex.ToString(), "打开云代理异常");
                }
            }
            else
            {
                return new Result<string>(-1, "", "打开云代理失败：文件不存在");
            }
        }

        /// <summary>
        /// 重启云代理
        /// </summary>
        /// <param name="aa"></param>
        /// <returns></returns>
        public Result<string> restartdlfwTask(dynamic aa)
        {
            string dlfwPath = AppDomain.CurrentDomain.BaseDirectory + @"dlfw\ClientNetworkAgent.exe";
            // code, data and msg gather the outcome from every branch and loop pass and are
            // returned together at the end.
            int code = 0;
            string data = "";
            string msg = "";
            if (File.Exists(dlfwPath))
            {
                Process[] pro = Process.GetProcessesByName("jxgj_NetProx");
                if (pro.Length >= 1)
                {
                    // Each pass overwrites code, data and msg, and an exception on one process is
                    // caught so the loop goes on to the next; the values returned are those set by
                    // the last pass that set any.
                    foreach (Process proItem in pro)
                    {
                        try
                        {
                            proItem.Kill();  //强制结束进程
                            proItem.WaitForExit(); //确认进程关闭了才继续执行                                
                           
                            // With several instances, the lookup still finds the others after the
                            // first kill, so the new agent starts only in the pass where none
                            // remain.
                            if (Process.GetProcessesByName("jxgj_NetProx").Length == 0)
                            {
                                try
                                {
                                    Process p = new Process();
                                    p.StartInfo.FileName = dlfwPath;
                                    p.StartInfo.Arguments = "-client -loader -xysbh " + QuoteArgument(aa.nsrsbh) + " " + QuoteArgument(aa.areaCode) + " " + QuoteArgument(aa.sysName);//客户端方式启动、以子进程方式启动、协议识别号、区域号、系统名
                                    p.Start();
                                    code = 0;
                                    msg = "重启云代理成功";
                                }
                                catch (Exception ex)
                                {
                                    code = -1;
                                    data = ex.ToString();
                                    msg = "重启云代理失败：启动进程失败";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            code = -1;
                            data = ex.ToString();
                            msg = "重启云代理失败：程序异常";
                        }
                    }                    
                }
                else
                {
                    // No instance is running, so the agent is started without killing anything.
                    try
                    {
                        Process p = new Process();
                        p.StartInfo.FileName = dlfwPath;
                        p.StartInfo.Arguments = "-client -loader -xysbh " + QuoteArgument(aa.nsrsbh) + " " + QuoteArgument(aa.areaCode) + " " + QuoteArgument(aa.sysName);//客户端方式启动、以子进程方式启动、协议识别号、区域号、系统名
                        p.Start();
                        code = 0;
                        msg = "重启云代理成功";
                    }
                    catch (Exception ex)
                    {
                        code = -1;
                        data = ex.ToString();
                        msg = "重启云代理失败：启动进程失败";
                    }
                }                
            }
            else
            {
                // The file is checked before anything is killed, so a missing agent leaves running
                // instances untouched.
                code = -1;
                msg = "重启云代理失败：文件不存在";
            }           

            return new Result<string>(code,data,msg);
        }

        /// <summary>
        /// 关闭云代理
        /// </summary>
        /// <param name="aa"></param>
        /// <returns></returns>
        public Result<string> closedlfwTask(dynamic aa)
        {
            // Closing needs no agent file and reads nothing from aa.
            Process[] pro = Process.GetProcessesByName("jxgj_NetProx");
            for (int i = 0; i < pro.Length; i++)
            {
                Process proItem = pro[i];
                try
                {
                    proItem.Kill();  //强制结束进程
                    proItem.WaitForExit(); //确认进程关闭了才继续执行
                    // Every process is killed; the result is given once none is left, or after the
                    // last one when some are still running.
                    if (Process.GetProcessesByName("jxgj_NetProx").Length == 0)
                    {
                        return new Result<string>(0, "", "关闭云代理成功");
                    }
                    else if (i == pro.Length - 1)
                    {
                        return new Result<string>(-1, "", "关闭云代理失败");
                    }
                }
                catch (Exception ex)
                {
                    return new Result<string>(-1, ex.ToString(), "关闭云代理失败：系统异常");
                }

            }
            // Reached only when no matching process was found, which counts as success with an
            // empty message.
            return new Result<string>(0, "", "");
        }

        /// <summary>
        /// Quotes one value for a Windows command line so the started program reads it back as a
        /// single argument; backslashes stay literal unless they come before a double quote or the
        /// closing quote, where they must be doubled.
        /// </summary>
        private static string QuoteArgument(object value)
        {
            string s = Convert.ToString(value) ?? "";
            // Values with no space, tab, newline, vertical tab or double quote pass through
            // unquoted. An empty string becomes "", so it still holds its place among the
            // positional arguments.
            if (s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return s;
            }
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in s)
            {
                // Backslashes are counted, not written, until the next character shows whether
                // they need doubling.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before a quote the run of backslashes is doubled and one more escapes the
                    // quote, so a\"b becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            // A trailing run is doubled so it cannot escape the closing quote, so C:\my dir\
            // becomes "C:\my dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
