using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using dalvoraHelperCommon;
using ResultModel;

namespace galriRio.Helpers
{
    /// <summary>
    /// 通讯件(rendaVio)：未运行时带税号启动，已运行时发送WM_COPYDATA切换税号
    /// </summary>
    public class TransportHelper
    {
        const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        private static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);

        public Result<string> Start(string nsrsbh)
        {
            string arg = "#(" + nsrsbh + ")#";
            try
            {
                if (Process.GetProcessesByName("rendaVio").Length > 0)
                {
                    COPYDATASTRUCT cds = new COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = System.Text.Encoding.Default.GetBytes(arg).Length + 1, lpData = arg };
                    SendMessage(FindWindow(null, "rendaVio"), WM_COPYDATA, 0, ref cds);
                    LogHelper.WriteLog("通讯件切换税号：" + nsrsbh);
                    return new Result<string>(0, string.Empty, "切换云代理税号成功");
                }
                Process.Start(AppDomain.CurrentDomain.BaseDirectory + "rendaVio.exe", arg);
                LogHelper.WriteLog("启动通讯件，税号：" + nsrsbh);
                return new Result<string>(0, string.Empty, "打开云代理成功");
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("打开云代理异常：", ex);
                return new Result<string>(-1, ex.ToString(), "打开云代理异常");
            }
        }
    }
}
