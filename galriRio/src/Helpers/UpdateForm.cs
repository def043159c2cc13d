using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using dalvoraHelperCommon;

namespace galriRio.Helpers
{
    /// <summary>
    /// 升级窗口：下载升级包到Update.zip，校验sha1后启动升级程序并退出助手
    /// </summary>
    public class UpdateForm : Form
    {
        private readonly Label label = new Label { Dock = DockStyle.Top, Height = 32, Text = "正在下载新版本，请稍候……" };
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Bottom, Height = 24 };

        private UpdateForm()
        {
            Text = "简税助手升级";
            ClientSize = new Size(360, 64);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            Controls.Add(label);
            Controls.Add(progressBar);
            Load += (s, e) => Download();
        }

        /// <summary>
        /// 在单独的界面线程中打开升级窗口
        /// </summary>
        public static void Show(string type)
        {
            LogHelper.WriteLog("打开升级窗口：" + type);
            Thread t = new Thread(() => Application.Run(new UpdateForm()));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        private void Download()
        {
            UpdateModel data = new UpdateHelper().updateReturnData().data;
            string zipPath = SystemInfo.Instance.ZipPath;
            if (string.IsNullOrEmpty(data.url))
            {
                label.Text = "未获取到新版本";
                return;
            }
            WebClient client = new WebClient();
            client.DownloadProgressChanged += (s, e) => progressBar.Value = e.ProgressPercentage;
            client.DownloadFileCompleted += (object s, AsyncCompletedEventArgs e) =>
            {
                client.Dispose();
                if (e.Error != null)
                {
                    LogHelper.ErrorLog("下载升级包失败：", e.Error);
                    File.Delete(zipPath);
                    label.Text = "下载失败，请稍后重试";
                    return;
                }
                string sha1 = HashHelper.HashData(File.ReadAllBytes(zipPath), "sha1");
                if (!string.Equals(sha1, data.sha1, StringComparison.OrdinalIgnoreCase))
                {
                    LogHelper.WriteLog("接口sha1:" + data.sha1 + "，文件sha1:" + sha1 + "，sha1验证失败");
                    File.Delete(zipPath);
                    label.Text = "升级文件校验失败";
                    return;
                }
                label.Text = "下载完成，正在升级……";
                Process.Start(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "DalvoRaHelperUpdate.exe", SystemInfo.Instance.jxHelperVersion + " 1");
                Environment.Exit(0);
            };
            client.DownloadFileAsync(new Uri(data.url), zipPath);
        }
    }
}
