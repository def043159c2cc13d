/*
 * Runs as an invisible window (no taskbar entry, zero opacity) that registers with TransportCenter
 * using an empty string, closes that client when the Windows session ends, and accepts WM_COPYDATA
 * messages from other processes. A message whose text is wrapped as "#(...)#" is unwrapped and the
 * inner text is passed to ClientRegister.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace rendaVio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Message id through which another process hands this window a block of data.
        /// </summary>
        const int WM_COPYDATA = 0x004A;
        public MainForm()
        {
            InitializeComponent();
            this.ShowInTaskbar = false;
            this.Opacity = 0;
            // Main creates this form only after its own command-line registration, so this
            // empty-string call runs after that one.
            TransportCenter.Instance.ClientRegister("");
            Microsoft.Win32.SystemEvents.SessionEnding += new Microsoft.Win32.SessionEndingEventHandler(this.SystemEvents_SessionEnding);
        }

        private void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            // Closes the client at logoff or shutdown.
            TransportCenter.Instance.CloseClient();
        }

        protected override void WndProc(ref Message m)
        {
            // WM_COPYDATA is handled entirely here and never reaches base.WndProc; every other
            // message gets default processing.
            if (m.Msg == WM_COPYDATA)
            {
                //获取到cDS的内容
                COPYDATASTRUCT cDS = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));

                //真正传递过来的字符串
                string copyData = cDS.lpData;
                dalvoraHelperCommon.LogHelper.WriteLog(copyData + ":" + cDS.lpData.Length);

                if (copyData.StartsWith("#(") && copyData.EndsWith(")#"))
                {
                    // For example "#(12345)#" becomes "12345", since both sides drop leading
                    // '#'/'(' and trailing ')'/'#' characters.
                    copyData = copyData.TrimStart("#(".ToCharArray()).TrimEnd(")#".ToCharArray());
                    dalvoraHelperCommon.LogHelper.WriteLog("切换税号：" + copyData);
                    TransportCenter.Instance.ClientRegister(copyData);
                }
            }else
            {
                base.WndProc(ref m);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData; //自己定义
            public int cbData; //传递的字符串长度+1
            /// <summary>
            /// Read as a null-terminated ANSI string, so its length comes from the terminator
            /// rather than cbData.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData; //要传递的字符串
        }
    }
}
