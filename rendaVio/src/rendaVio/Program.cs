/*
 * Starts the program by installing handlers that log any unhandled exception and end the process
 * with code -1. It then quits at once if another copy of the same executable is already running. A
 * first argument wrapped as "#(...)#" is unwrapped and registered with TransportCenter. Finally it
 * runs the hidden MainForm message loop.
 */
using dalvoraHelperCommon;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;


namespace rendaVio
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            // A second launch returns here and ends without registering or showing anything.
            if (RunningInstance() != null)
            {
                return;
            }

            // For example, an argument of "#(12345)#" registers "12345"; arguments without both
            // markers are ignored.
            if (args.Length > 0 && !string.IsNullOrEmpty(args[0]) && args[0].StartsWith("#(") && args[0].EndsWith(")#"))
            {
                string skAccName = args[0].TrimStart("#(".ToCharArray()).TrimEnd(")#".ToCharArray());
                TransportCenter.Instance.ClientRegister(skAccName);
            }
            LogHelper.WriteLog("启动成功：");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            LogHelper.ErrorLog("未处理UI异常", e.Exception);
            // Ends the process after logging instead of letting it continue.
            Environment.Exit(-1);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogHelper.ErrorLog("未处理非UI异常", (Exception)e.ExceptionObject);
            Environment.Exit(-1);
        }

        /// <summary>
        /// Returns another running process started from this program's file, or null if there is
        /// none.
        /// </summary>
        public static Process RunningInstance()
        {
            Process cur = Process.GetCurrentProcess();

            // Candidates come from the current process name and are then filtered by id and full
            // file path.
            foreach (Process process in Process.GetProcessesByName(cur.ProcessName))
            {
                // Another process with the same name counts only when it runs from this program's file.
                if (process.Id != cur.Id && Assembly.GetExecutingAssembly().Location.Replace("/", "\\") == process.MainModule.FileName)
                {
                    return process;
                }
            }
            // No match means this is the only running copy.
            return null;
        }


    }
}
