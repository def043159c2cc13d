using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IWshRuntimeLibrary;
using dalvoraHelperCommon;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using File = System.IO.File;

namespace DalvoRaHelperUpdate
{
    public partial class Frm_Upd : Form
    {
        private DownloadHelper _downloadHelper = new DownloadHelper();
        private UnzipHelper _unzipHelper = new UnzipHelper();
        private static string CmdPath = @"C:\Windows\System32\cmd.exe";

        private int editReg;
        public string isSys64 = string.Empty;
        private readonly string Localfile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "Update.zip";
        private readonly string Localpath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        public string RecordPath = AppDomain.CurrentDomain.BaseDirectory + "portRecord.json";
        private string path = AppDomain.CurrentDomain.BaseDirectory + "galriRio.exe";

        private UserActionHelper userActionHelper = new UserActionHelper();


        public Frm_Upd(string BeforeVersion, string Type)
        {
            InitializeComponent();
            // The passed-in value is replaced by the version in portRecord.json, read before any
            // file is replaced, so it names the pre-update version.
            BeforeVersion = ReadVersion();
            WindowState = FormWindowState.Minimized;
            Hide();
            BeginFormUpdate(BeforeVersion, Type);
        }


        private void BeginFormUpdate(string BeforeVersion, string type)
        {
            try
            {
                if (File.Exists(Localfile))
                {
                    Setup(BeforeVersion, type);
                }
                else
                {
                    LogHelper.WriteLog("升级文件不存在，退出升级");
                    startForm(type);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("BeginFormUpdate失败：", ex);
                startForm(type);
            }
        }

        private void Setup(string BeforeVersion, string type)
        {
            try
            {
                //关闭简税助手主进程
                var helperProcesses = Process.GetProcessesByName("galriRio");
                // Running executables keep their files locked, so these processes are stopped
                // before any file is replaced. WaitForExit without a timeout blocks until each one
                // has exited.
                foreach (var pro in helperProcesses)
                {
                    try
                    {
                        pro.Kill();
                        pro.WaitForExit();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ErrorLog("结束galriRio进程失败：", ex);
                        // Kill can fail if the process has already ended or access is denied, so
                        // this waits at most 10 s and then carries on.
                        pro.WaitForExit(10000);
                    }
                }

                //关闭通讯件进程
                var transportProcesses = Process.GetProcessesByName("rendaVio");
                foreach (var pro in transportProcesses)
                {
                    try
                    {
                        pro.Kill();
                        pro.WaitForExit();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ErrorLog("结束rendaVio进程失败：", ex);
                        pro.WaitForExit(10000);
                    }
                }

                LogHelper.WriteLog("关闭助手主程序");

                var zipedFolder = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "UnZipTmp");

                //解压Update文件夹下的zip文件
                LogHelper.WriteLog("解压开始,Localfile:" + Localfile + "，zipedFolder：" + zipedFolder);
                _unzipHelper.Unzip(Localfile, zipedFolder);
                //升级，包括新增和替换
                LogHelper.WriteLog("替换开始,Localpath:" + Localpath + "，zipedFolder：" + zipedFolder);
                _unzipHelper.Setup(Localpath, zipedFolder);

                //删除临时文件
                File.Delete(Localfile);
                Directory.Delete(zipedFolder, true);

                //校准升级模块版本号
                CorrectUpdateVersion();

                if (AppDomain.CurrentDomain.BaseDirectory.Contains("DalvoraManager"))
                {
                    LogHelper.WriteLog("替换uninst.exe,源路径：" + AppDomain.CurrentDomain.BaseDirectory + "uninst.exe");
                    LogHelper.WriteLog("替换uninst.exe,目标路径：" + AppDomain.CurrentDomain.BaseDirectory.Substring(0, AppDomain.CurrentDomain.BaseDirectory.LastIndexOf(@"\jxhelper")) + @"\uninst.exe");
                    File.Copy(AppDomain.CurrentDomain.BaseDirectory + "uninst.exe", AppDomain.CurrentDomain.BaseDirectory.Substring(0, AppDomain.CurrentDomain.BaseDirectory.LastIndexOf(@"\jxhelper")) + @"\uninst.exe", true);
                }

                File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"uninst.exe");

                // ReadEditReg returns 0 on any read failure, so the registry and shortcut steps
                // run only when the file explicitly holds 1.
                if (ReadEditReg() == 1)
                {
                    try
                    {
                        LogHelper.WriteLog("开始修改注册表");

                        // run does not check exit codes, so a missing service or failed command
                        // passes silently.
                        run("sc stop jxhelper");
                        LogHelper.WriteLog("停止Service服务");
                        run("sc delete jxhelper");
                        LogHelper.WriteLog("卸载Service服务");

                        var helperExe = AppDomain.CurrentDomain.BaseDirectory + "galriRio.exe";
                        if (helperExe.IndexOf(" ") >= 0)
                        {
                            helperExe = "\"" + helperExe + "\"";
                        }

                        isSys64 = (Environment.Is64BitOperatingSystem == true) ? @"WOW6432Node\" : "";
                        run(@"reg add HKEY_LOCAL_MACHINE\SOFTWARE\"+ isSys64 +@"Microsoft\Windows\CurrentVersion\Uninstall\JxHelper /f");

                        var displayIcon = "\"\"\"" + Path.Combine(Application.StartupPath, "logo.ico") + "\"\"\"";
                        run(@"reg add HKEY_LOCAL_MACHINE\SOFTWARE\" + isSys64 + @"Microsoft\Windows\CurrentVersion\Uninstall\JxHelper /v DisplayIcon /d """ + displayIcon + @""" /f");

                        var displayvalue = "中兴通简税助手" + " " + ReadVersion() + "";
                        run(@"reg add HKEY_LOCAL_MACHINE\SOFTWARE\" + isSys64 + @"Microsoft\Windows\CurrentVersion\Uninstall\JxHelper /v DisplayName /d """ + displayvalue + @""" /f");

                        var ver = ReadVersion();
                        // These values are passed without quotes and must not contain spaces, or
                        // reg.exe receives extra arguments.
                        run(@"reg add HKEY_LOCAL_MACHINE\SOFTWARE\" + isSys64 + @"Microsoft\Windows\CurrentVersion\Uninstall\JxHelper /v DisplayVersion /d " + ver + @" /f");

                        var publisher = "北京中兴通网络科技股份有限公司";
                        run(@"reg add HKEY_LOCAL_MACHINE\SOFTWARE\" + isSys64 + @"Microsoft\Windows\CurrentVersion\Uninstall\JxHelper /v Publisher /d " + publisher + @" /f");


                        //控制面板
                        LogHelper.WriteLog("添加控制面板项成功");

                        //添加ClassesRoot
                        run(@"reg add HKEY_CLASSES_ROOT\JxHelper /ve /d ""URL: JxHelper Protocol Handler"" /f");
                        run(@"reg add HKEY_CLASSES_ROOT\JxHelper /v ""URL Protocol"" /f");
                        run(@"reg add HKEY_CLASSES_ROOT\JxHelper\DefaultIcon /ve /d " + helperExe + @" /f");

                        // The escaping is layered for cmd and then reg.exe. %1 is the placeholder
                        // Windows replaces with the invoked URL.
                        var command = "\"\\\"" + AppDomain.CurrentDomain.BaseDirectory + "galriRio.exe" + "\\\" \"\"%1\"\"\"";
                        LogHelper.WriteLog("command:" + command);
                        run(@"reg add HKEY_CLASSES_ROOT\JxHelper\shell\open\command /ve /d " + command + " /f");

                        LogHelper.WriteLog("添加ClassesRoot成功");

                        // OpenSubKey returns null when the key is absent; the resulting exception
                        // lands in the catch below and also skips the shortcut step.
                        Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true).SetValue("galriRio", AppDomain.CurrentDomain.BaseDirectory + "galriRio.exe", RegistryValueKind.String);

                        LogHelper.WriteLog("添加开机自启项成功");

                        LogHelper.WriteLog("结束修改注册表");

                        // This fixed path and the CommonStartMenu folder used by AddShortcut must
                        // resolve to the same file for the check to prevent duplicates.
                        if (!File.Exists(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\中兴通简税\中兴通简税助手.lnk"))
                        {
                            AddShortcut();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Registry failures are only logged; the update still counts as successful
                        // and relaunches.
                        LogHelper.ErrorLog("修改注册表失败:", ex);
                    }

                }

                LogHelper.WriteLog("简税助手升级成功，升级前版本：" + BeforeVersion + "，升级后版本：" + ReadVersion());

                startForm(type);
            }
            catch (Exception ex)
            {
                string message = string.Empty;
                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    // The user-action report keeps at most the first two non-empty stack-trace
                    // lines.
                    var errorDetails = ex.StackTrace.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < errorDetails.Length; i++)
                    {
                        if (i >= 2)
                        {
                            break;
                        }
                        message += errorDetails[i] + Environment.NewLine;
                    }
                }
                userActionHelper.UpdateUserAction("中兴通简税助手", "升级模块", "安装升级异常", ex.Message + ":" + message, string.Empty);

                LogHelper.ErrorLog("安装更新失败：", ex);
                startForm(type);
                Environment.Exit(0);
            }
        }

        private void startForm(string type)
        {
            LogHelper.WriteLog("type:"+type);
            // Only "0" suppresses the relaunch; any other value, including null, starts
            // galriRio.exe when it exists.
            if (type != "0")
            {
                if (File.Exists(path))
                {
                    // 启动简税助手
                    var process = new Process
                    {
                        StartInfo =
                        {
                            FileName = path
                        }
                    };
                    process.Start();

                    LogHelper.WriteLog("简税助手启动成功，当前版本号：" + ReadVersion());
                }
                else
                {
                    LogHelper.WriteLog("未找到简税助手主程序");
                }
            }

            // The process always ends here with exit code 0, whether or not the relaunch happened.
            Environment.Exit(0);
        }

        /// <summary>
        /// 创建开始菜单的快捷方式
        /// </summary>
        private static void AddShortcut()
        {
            try
            {
                var targetPath = AppDomain.CurrentDomain.BaseDirectory + @"galriRio.exe";
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "中兴通简税");
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                var shortcutPath = Path.Combine(folder, "中兴通简税助手.lnk");

                var shell = new WshShell();
                var shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
                shortcut.Description = "中兴通简税助手";
                shortcut.TargetPath = targetPath;
                shortcut.Save();

                LogHelper.WriteLog("创建开始菜单快捷方式");
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("创建开始菜单快捷方式失败：", ex);
            }
        }

        /// <summary>
        /// 创建卸载开始菜单的快捷方式
        /// </summary>
        private static void AddUninstShortcut()
        {
            try
            {

                // If "\jxhelper" is absent from the path, Substring throws and the error is only
                // logged.
                var targetPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase.Substring(0, AppDomain.CurrentDomain.SetupInformation.ApplicationBase.LastIndexOf(@"\jxhelper")) + @"\uninst.exe";
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "中兴通简税");
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                var shortcutPath = Path.Combine(folder, "卸载中兴通简税助手.lnk");

                var shell = new WshShell();
                var shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
                shortcut.Description = "卸载中兴通简税助手";
                shortcut.TargetPath = targetPath;
                shortcut.Save();
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("AddUninstShortcut失败：", ex);
            }
        }

        public int ReadEditReg()
        {
            try
            {
                using (var file = File.OpenText(RecordPath))
                {
                    var o = (JObject)JToken.ReadFrom(new JsonTextReader(file));
                    // A missing file, bad JSON or missing key all yield 0.
                    editReg = (int)o["EditReg"];
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ReadEditReg失败:", ex);
                editReg = 0;
            }

            return editReg;
        }

        public string ReadVersion()
        {
            string version;
            try
            {
                using (var file = File.OpenText(RecordPath))
                {
                    var o = (JObject)JToken.ReadFrom(new JsonTextReader(file));
                    // Returns null on read failure or when the key is absent; callers concatenate
                    // it without checking.
                    version = (string)o["Version"];
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("ReadVersion失败:", ex);
                version = null;

            }
            return version;
        }

        /// <summary>
        /// 执行cmd命令
        /// 多命令请使用批处理命令连接符：
        /// <![CDATA[
        /// &:同时执行两个命令
        /// |:将上一个命令的输出,作为下一个命令的输入
        /// &&：当&&前的命令成功时,才执行&&后的命令
        /// ||：当||前的命令失败时,才执行||后的命令]]>
        /// </summary>
        /// <param name="cmd">执行的命令</param>
        public static void run(string cmd)
        {
            // Appending "&exit" makes cmd quit after the command even when it fails; otherwise cmd
            // keeps waiting on redirected stdin and WaitForExit hangs. A trailing '&' is trimmed
            // first, so "sc stop jxhelper&" becomes "sc stop jxhelper&exit".
            cmd = cmd.Trim().TrimEnd('&') + "&exit";//说明：不管命令是否成功均执行exit命令，否则当调用ReadToEnd()方法时，会处于假死状态

            using (Process p = new Process())
            {
                p.StartInfo.FileName = CmdPath;
                p.StartInfo.Verb = "runas";//系统管理员权限
                p.StartInfo.UseShellExecute = false;        //是否使用操作系统shell启动
                p.StartInfo.RedirectStandardInput = true;   //接受来自调用程序的输入信息
                p.StartInfo.RedirectStandardOutput = true;  //由调用程序获取输出信息
                p.StartInfo.RedirectStandardError = true;   //重定向标准错误输出
                p.StartInfo.CreateNoWindow = true;          //不显示程序窗口
                p.Start();//启动程序
                p.StandardInput.WriteLine(cmd);
                // Setting AutoFlush to true flushes the line already buffered by WriteLine, so cmd
                // receives it before WaitForExit.
                p.StandardInput.AutoFlush = true;
                p.WaitForExit();//等待程序执行完退出进程
                p.Close();
            }
        }

        /// <summary>
        /// The lock is per process only and does not guard against other processes writing
        /// portRecord.json.
        /// </summary>
        private static ReaderWriterLockSlim RecordWriteLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private void CorrectUpdateVersion()
        {
            try
            {
                //写文件多线程排他锁开启
                RecordWriteLock.EnterWriteLock();

                //1.得到当前简税助手的程序集版本
                var version = Assembly.GetExecutingAssembly().GetName().Version;

                //2.从json中读取升级模块版本号
                var json = (JObject)JToken.Parse(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "/portRecord.json"));
                var UpdateVersion = Version.Parse(json["UpdateVersion"].ToString());
                if (!version.Equals(UpdateVersion))
                {
                    //3.将程序集版本号保存到json文件中
                    json["UpdateVersion"] = version.ToString();
                    var newJson = JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented);
                    // File.Create truncates, so the whole record is re-serialized from the parsed
                    // object. Keys not read here survive only because they round-trip through
                    // JObject.
                    using (var fileStream = File.Create(RecordPath, 1024 * 64, FileOptions.WriteThrough))
                    {
                        using (TextWriter tw = new StreamWriter(fileStream, Encoding.UTF8))
                        {
                            tw.Write(newJson);
                        }
                    }
                    LogHelper.WriteLog(string.Format("已修正升级模块版本号，程序版本号是{0}，json文件中是{1}", version, UpdateVersion));
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("修正升级模块版本号异常", ex);
            }
            finally
            {
                //写文件多线程排他锁关闭
                RecordWriteLock.ExitWriteLock();
            }

        }

    }
}
