using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using dalvoraHelperCommon;
using WebSocketSharp.Server;

namespace galriRio
{
    static class Program
    {
        private static System.Threading.Timer deviceTimer;

        /// <summary>
        /// 应用程序的主入口点：单实例，本机WebSocket服务，隐藏主窗体，定时读取税盘
        /// </summary>
        [STAThread]
        static void Main()
        {
            Process current = Process.GetCurrentProcess();
            if (Process.GetProcessesByName(current.ProcessName).Any(p => p.Id != current.Id))
            {
                LogHelper.WriteLog("助手已在运行");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            WebSocketServer server = StartServer();
            deviceTimer = new System.Threading.Timer(_ => ReadDevice(), null, Timeout.Infinite, Timeout.Infinite);
            deviceTimer.Change(0, Timeout.Infinite);
            Application.Run(new MainForm());
            server.Stop();
        }

        /// <summary>
        /// 在13661~13665中第一个空闲端口上启动WebSocket服务，只监听本机
        /// </summary>
        private static WebSocketServer StartServer()
        {
            int port = new EnvHelper().GetPort();
            WebSocketServer server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<DalvoraSrvBehavior>("/");
            server.Start();
            LogHelper.WriteLog("WebSocket服务启动，端口：" + port);
            return server;
        }

        /// <summary>
        /// 读完一次再计时下一次，两次读取不重叠
        /// </summary>
        private static void ReadDevice()
        {
            try
            {
                new DeviceHelper().ReadDevice();
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("读取税盘异常：", ex);
            }
            if (SystemInfo.Instance.CheckTime > 0)
            {
                deviceTimer.Change(SystemInfo.Instance.CheckTime, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// 隐藏的主窗体，标题dalvoraHelper供FindWindow查找
    /// </summary>
    public class MainForm : Form
    {
        public MainForm()
        {
            Text = "dalvoraHelper";
            ShowInTaskbar = false;
            Opacity = 0;
            WindowState = FormWindowState.Minimized;
        }
    }
}
